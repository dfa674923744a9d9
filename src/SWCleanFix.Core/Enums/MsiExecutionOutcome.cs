/*
 * Eight outcomes of one MSI operation; success with a reboot required is separate from plain
 * success.
 */
namespace SWCleanFix.Core.Enums;

public enum MsiExecutionOutcome
{
    Succeeded,
    SucceededRebootRequired,
    UserCancelled,
    InstallerBusy,
    SourceMissing,
    ProductNotInstalled,
    TimedOut,
    Failed
}
