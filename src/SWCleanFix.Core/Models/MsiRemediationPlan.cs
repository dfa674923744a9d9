/*
 * Immutable summary of a remediation plan for one target version: overall status, a fingerprint,
 * per-action counts, blockers and the individual items.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiRemediationPlan
{
    public string TargetVersion { get; init; } = string.Empty;

    public MsiRemediationPlanStatus Status { get; init; }

    public string Fingerprint { get; init; } = string.Empty;

    public bool CommandGenerationAllowed { get; init; }
    public int RepairCount { get; init; }
    public int UninstallCount { get; init; }
    public int BlockedCount { get; init; }
    /// <summary>
    /// An unset string or collection reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MsiRemediationItem> Items { get; init; } = Array.Empty<MsiRemediationItem>();
}
