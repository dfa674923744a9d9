/*
 * Immutable record of the evidence gathered about one installed Windows Installer product before a
 * remediation is chosen: identity and detected version, install context and user SID, registration
 * and cached local package state, and which actions are supported. It also records whether a
 * regular uninstall was tried, the chosen intent, and flags for rule match, evidence completeness,
 * protection and sharing.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiRemediationCandidate
{
    public string Id { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? ProductCode { get; init; }
    public bool ProductCodeValid { get; init; }
    public string? DetectedVersion { get; init; }
    public bool HasExactTargetVersionEvidence { get; init; }
    public ProductInstallContext InstallContext { get; init; } = ProductInstallContext.Unknown;
    public string? UserSid { get; init; }
    public ProductState InstallState { get; init; } = ProductState.Unknown;
    public string? LocalPackagePath { get; init; }
    /// <summary>
    /// Nullable, unlike the other flags, so an unset value stays distinguishable from an explicit
    /// false.
    /// </summary>
    public bool? LocalPackagePresent { get; init; }
    public bool LocalPackageValidated { get; init; }
    public bool ProductRegistrationPresent { get; init; }
    public bool RepairSupported { get; init; }
    public bool UninstallSupported { get; init; }
    public bool RegularUninstallAttempted { get; init; }
    public bool RegularUninstallFailed { get; init; }
    /// <summary>
    /// A candidate built without setting Intent stays diagnose-only, and context and state start as
    /// Unknown.
    /// </summary>
    public MsiRemediationIntent Intent { get; init; } = MsiRemediationIntent.DiagnoseOnly;
    public bool RuleMatched { get; init; }
    public bool EvidenceComplete { get; init; }
    public bool IsProtected { get; init; }
    public bool IsSharedComponent { get; init; }
    public bool HasOtherVersionReference { get; init; }
    public bool IsOtherDassaultSoftware { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
}
