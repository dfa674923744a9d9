/*
 * Inputs for planning residual cleanup: each candidate pairs one target with its matching rule,
 * detected version and boolean evidence and safety flags, and a plan request bundles candidates
 * with the target version and system gate conditions.
 */
using System.Collections.Generic;
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record ResidualCandidate
{
    public string Id { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public ResidualTargetKind Kind { get; init; }
    public string? DetectedVersion { get; init; }
    /// <summary>
    /// Starts at High, not the enum's default value, unless an initializer sets another level.
    /// </summary>
    public RiskLevel RiskLevel { get; init; } = RiskLevel.High;
    public bool RuleMatched { get; init; }
    public bool EvidenceComplete { get; init; }
    public bool HasExactTargetVersionEvidence { get; init; }
    public bool IsExclusiveToTargetVersion { get; init; }
    public bool TargetProductPresent { get; init; }
    public bool HasOtherVersionReference { get; init; }
    public bool IsSharedComponent { get; init; }
    public bool IsProtectedData { get; init; }
    public bool IsOtherDassaultSoftware { get; init; }
    public bool IsProtectedRoot { get; init; }
    public bool PathBoundaryValidated { get; init; }
    public bool BackupRequired { get; init; }
    public bool BackupCapabilityAvailable { get; init; }
    public bool RollbackSupported { get; init; }
    /// <summary>
    /// The list itself stays mutable, and a with-expression copy shares the same list instance.
    /// </summary>
    public List<string> Evidence { get; init; } = new();
}

public sealed class ResidualPlanRequest
{
    public string TargetVersion { get; init; } = string.Empty;
    public bool Phase3GatePassed { get; init; }
    public bool RuleLibraryHealthy { get; init; }
    public bool RebootPending { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset request yields no candidates rather than null.
    /// </summary>
    public IReadOnlyList<ResidualCandidate> Candidates { get; init; } = Array.Empty<ResidualCandidate>();
}
