/*
 * Requested MSI remediation: diagnose only, repair or uninstall.
 */
namespace SWCleanFix.Core.Enums;

public enum MsiRemediationIntent
{
    DiagnoseOnly,
    Repair,
    Uninstall
}
