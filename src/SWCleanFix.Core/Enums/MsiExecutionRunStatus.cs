/*
 * Seven statuses of an MSI run, with Blocked alongside the outcome-like values.
 */
namespace SWCleanFix.Core.Enums;

public enum MsiExecutionRunStatus
{
    Completed,
    CompletedRebootRequired,
    UserCancelled,
    InstallerBusy,
    SourceMissing,
    Failed,
    Blocked
}
