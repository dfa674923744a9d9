/*
 * Seven states of a locked-file continuation, including waiting for a reboot and resuming.
 */
namespace SWCleanFix.Core.Enums;

public enum LockedFileContinuationStatus
{
    Created,
    WaitingForReboot,
    Resuming,
    Validating,
    Completed,
    Blocked,
    Failed
}
