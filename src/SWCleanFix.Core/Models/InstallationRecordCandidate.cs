/*
 * Holds the detected facts about one installation candidate as an immutable record, set through
 * init-only properties and compared by value.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record InstallationRecordCandidate
{
    /// <summary>
    /// String properties default to empty rather than null, so an initializer that omits them still
    /// yields readable values.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? ProductCode { get; init; }
    public bool ProductCodeValid { get; init; }
    public string DetectedVersion { get; init; } = string.Empty;
    public bool HasExactTargetVersionEvidence { get; init; }
    /// <summary>
    /// Enum properties left out of an initializer take their zero value.
    /// </summary>
    public ProductInstallContext InstallContext { get; init; }
    public ProductState InstallState { get; init; }
    /// <summary>
    /// These nullable flags have three states, so null stays distinct from false.
    /// </summary>
    public bool? LocalPackagePresent { get; init; }
    public bool? UninstallEntryPresent { get; init; }
    public bool? UninstallCommandTargetPresent { get; init; }
    public bool? CoreFilesPresent { get; init; }
    public bool? ProductServicePresent { get; init; }
    public bool? ProductProcessPresent { get; init; }
    public bool RuleMatched { get; init; }
    public bool EvidenceComplete { get; init; }
    public bool IsProtected { get; init; }
    public bool IsSharedComponent { get; init; }
    public bool HasOtherVersionReference { get; init; }
    public bool IsOtherDassaultSoftware { get; init; }
    /// <summary>
    /// Defaults to an empty array; record equality compares this list by reference, not by its
    /// contents.
    /// </summary>
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}
