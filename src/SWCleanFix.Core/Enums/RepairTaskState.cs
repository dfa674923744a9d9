/*
 * Nine lifecycle states of a repair task, from Created to RolledBack.
 */
namespace SWCleanFix.Core.Enums;

public enum RepairTaskState
{
    Created,
    Preparing,
    BackingUp,
    Executing,
    WaitingForReboot,
    Completed,
    CompletedWithWarnings,
    Failed,
    RolledBack
}
