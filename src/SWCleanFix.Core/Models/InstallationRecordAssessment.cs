/*
 * Immutable records that describe an orphan assessment of installation records for one target
 * version. The plan holds a fingerprint, a write-permission flag, a count per classification and
 * the assessed items. Each item records one candidate's detected state, its presence checks and
 * the evidence behind it.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record InstallationRecordAssessmentPlan
{
    public string TargetVersion { get; init; } = string.Empty;
    public string Fingerprint { get; init; } = string.Empty;
    public bool WriteActionsAllowed { get; init; }
    public int ConfirmedCount { get; init; }
    public int LikelyCount { get; init; }
    public int UncertainCount { get; init; }
    public int NotOrphanCount { get; init; }
    public IReadOnlyList<InstallationRecordAssessmentItem> Items { get; init; }
        = [];
}

/// <summary>
/// Each nullable presence flag has three states, so null stays distinct from false.
/// </summary>
public sealed record InstallationRecordAssessmentItem(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string ProductCode,
    string DetectedVersion,
    ProductInstallContext InstallContext,
    ProductState InstallState,
    bool? LocalPackagePresent,
    bool? UninstallEntryPresent,
    bool? UninstallCommandTargetPresent,
    bool? CoreFilesPresent,
    bool? ProductServicePresent,
    bool? ProductProcessPresent,
    bool HasOtherVersionReference,
    OrphanClassification Classification,
    bool EligibleForControlledHandling,
    bool RequiresManualReview,
    string Reason,
    IReadOnlyList<string> Evidence);
