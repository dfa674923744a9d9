/*
 * Eight dispositions an MSI remediation assessment can assign, from HealthyNoAction to Blocked.
 */
namespace SWCleanFix.Core.Enums;

public enum MsiRemediationDisposition
{
    HealthyNoAction,
    SupportedRepair,
    SupportedUninstall,
    SourceRequired,
    RegularUninstallFirst,
    ManualReview,
    Preserve,
    Blocked
}
