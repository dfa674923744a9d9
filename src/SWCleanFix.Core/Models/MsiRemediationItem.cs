/*
 * Immutable record for one candidate product's remediation decision: its identity, install context
 * and state, local package checks, chosen intent and disposition, whether a command may be issued,
 * and supporting evidence.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiRemediationItem(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string? ProductCode,
    string? DetectedVersion,
    ProductInstallContext InstallContext,
    string? UserSid,
    ProductState InstallState,
    string? LocalPackagePath,
    bool? LocalPackagePresent,
    bool LocalPackageValidated,
    MsiRemediationIntent Intent,
    MsiRemediationDisposition Disposition,
    bool CommandEligible,
    string Reason,
    IReadOnlyList<string> Evidence);
