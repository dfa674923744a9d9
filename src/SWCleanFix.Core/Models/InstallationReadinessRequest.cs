/*
 * Immutable records carry the inputs for an installation readiness check of one target version.
 * They hold the phase and batch completion flags, health and scan results, target-specific checks,
 * candidate summaries, and protected inventory snapshots taken before and after.
 */
namespace SWCleanFix.Core.Models;

/// <summary>
/// Classification and Disposition are plain strings here, not enums.
/// </summary>
public sealed record InstallationReadinessCandidateSummary(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string Classification,
    string Disposition,
    IReadOnlyList<string> Evidence);

public sealed record InstallationReadinessRequest
{
    /// <summary>
    /// If the version is not initialized, it is an empty string.
    /// </summary>
    public string TargetVersion { get; init; } = string.Empty;
    public bool Phase3Completed { get; init; }
    public bool Phase4Completed { get; init; }
    public bool Batch01Completed { get; init; }
    public bool Batch02Completed { get; init; }
    public bool Batch03Completed { get; init; }
    public bool Batch04Completed { get; init; }
    public bool RuleLibraryHealthy { get; init; }
    public bool CriticalScanComplete { get; init; }
    public bool FinalReportConsistent { get; init; }
    public bool RebootPending { get; init; }
    /// <summary>
    /// These nullable checks can stay null, while the plain bool flags above default to false.
    /// </summary>
    public bool? TargetProductRecordsAbsent { get; init; }
    public bool? TargetMsiProductsAbsent { get; init; }
    public bool? TargetCoreDirectoriesAbsent { get; init; }
    public bool? TargetProcessesStopped { get; init; }
    public bool? TargetServicesStopped { get; init; }
    public bool? InstallationManagerConflictAbsent { get; init; }
    public bool? OtherVersionsIntact { get; init; }
    public bool ProtectedInventoryCaptureComplete { get; init; }
    public int UncertainItemCount { get; init; }
    /// <summary>
    /// Each list defaults to an empty array, so an instance built without it still enumerates.
    /// </summary>
    public IReadOnlyList<InstallationReadinessCandidateSummary> CandidateClassifications { get; init; } = Array.Empty<InstallationReadinessCandidateSummary>();
    public IReadOnlyList<string> SupportedRepairSources { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ProtectedInventoryEntry> ProtectedInventoryBefore { get; init; } = Array.Empty<ProtectedInventoryEntry>();
    /// <summary>
    /// This is a separate snapshot of the same entry type as the before list.
    /// </summary>
    public IReadOnlyList<ProtectedInventoryEntry> ProtectedInventoryAfter { get; init; } = Array.Empty<ProtectedInventoryEntry>();
}
