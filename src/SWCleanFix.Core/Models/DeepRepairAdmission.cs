using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// One read-only before observation.
/// </summary>
public sealed record DeepRepairCandidate
{
    /// <summary>
    /// Strings default to empty rather than null; DetectedVersion is the only one left nullable.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public string? DetectedVersion { get; init; }
    public DeepRepairCandidateKind Kind { get; init; }
    /// <summary>
    /// Defaults to High rather than the enum's first member, so a candidate built without an
    /// explicit level carries High.
    /// </summary>
    public RiskLevel RiskLevel { get; init; } = RiskLevel.High;
    /// <summary>
    /// This and every other flag defaults to false when unset, so an omitted observation reads as
    /// not observed.
    /// </summary>
    public bool RuleMatched { get; init; }
    public bool EvidenceComplete { get; init; }
    public bool HasExactTargetVersionEvidence { get; init; }
    public bool OfficialUninstallAvailable { get; init; }
    public bool IsProtected { get; init; }
    public bool IsSharedComponent { get; init; }
    public bool IsOtherVersion { get; init; }
    public bool IsOtherDassaultSoftware { get; init; }
    public bool ProductCodePresent { get; init; }

    /// <summary>
    /// True only when the logged-in user and target installation owner are
    /// known and compatible with the requested admin action.
    /// </summary>
    public bool InstallContextKnown { get; init; }

    /// <summary>
    /// True only when an observed MSI state says the product is installed or
    /// advertised.
    /// </summary>
    public bool InstallStateKnown { get; init; }

    /// <summary>
    /// True only when cache references exist and every referenced package path
    /// has been observed.
    /// </summary>
    public bool LocalPackageExpected { get; init; }
    public bool LocalPackagePresent { get; init; }

    /// <summary>
    /// True only when the uninstall command path is known.
    /// </summary>
    public bool UninstallCommandPathKnown { get; init; }
    public bool UninstallCommandTargetPresent { get; init; }

    /// <summary>
    /// Strong, candidate-specific contradiction.
    /// </summary>
    public bool InventoryContradictionConfirmed { get; init; }
    public bool ServiceIdentityKnown { get; init; }
    public bool ServiceBinaryPresent { get; init; }
    public bool LockedTargetConfirmed { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so an unset list enumerates as empty.
    /// </summary>
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Fresh local observations supplied by the caller immediately before
/// authorization.
/// </summary>
public sealed record DeepRepairAdmissionRequest
{
    public string TargetVersion { get; init; } = string.Empty;
    /// <summary>
    /// Unset flags are false, so an unset request reports these phases and checks as not done and
    /// no reboot pending.
    /// </summary>
    public bool Phase3Completed { get; init; }
    public bool Phase4Completed { get; init; }
    public bool RuleLibraryHealthy { get; init; }
    public bool CriticalScanComplete { get; init; }
    public bool RebootPending { get; init; }
    /// <summary>
    /// Same empty-array default as Evidence.
    /// </summary>
    public IReadOnlyList<DeepRepairCandidate> Candidates { get; init; } =
        Array.Empty<DeepRepairCandidate>();
}
