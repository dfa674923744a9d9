/*
 * Immutable data records for the result of deep repair admission: an item per scanned candidate
 * with its disposition, risk and evidence, and a plan that gathers those items with an overall
 * status, blockers and fingerprint.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// One scanned candidate after deep repair admission policy has been applied.
/// </summary>
public sealed record DeepRepairAdmissionItem(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string Target,
    string? DetectedVersion,
    DeepRepairCandidateKind Kind,
    RiskLevel RiskLevel,
    DeepRepairDisposition Disposition,
    bool EligibleForDiagnosis,
    string Reason,
    IReadOnlyList<string> Evidence);

/// <summary>
/// Whole-result admission contract.
/// </summary>
public sealed record DeepRepairAdmissionPlan
{
    /// <summary>
    /// Strings default to empty, not null, when an initializer omits them.
    /// </summary>
    public string TargetVersion { get; init; } = string.Empty;
    public DeepRepairAdmissionStatus Status { get; init; }
    public string Fingerprint { get; init; } = string.Empty;
    public bool WriteActionsAllowed { get; init; }
    /// <summary>
    /// Set by the plan's builder; nothing here derives it from Items.
    /// </summary>
    public int EligibleCount { get; init; }
    /// <summary>
    /// Empty arrays by default, so an omitted list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DeepRepairAdmissionItem> Items { get; init; } = Array.Empty<DeepRepairAdmissionItem>();
}
