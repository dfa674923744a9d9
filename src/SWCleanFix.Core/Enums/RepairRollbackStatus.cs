/*
 * Seven rollback states, including a success variant that used a conflict path.
 */
namespace SWCleanFix.Core.Enums;

public enum RepairRollbackStatus
{
    NotSupported,
    NotStarted,
    InProgress,
    Succeeded,
    SucceededWithConflictPath,
    Failed,
    NotRequired
}
