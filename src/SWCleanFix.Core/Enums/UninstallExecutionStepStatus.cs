/*
 * Seven step statuses; AlreadyAbsent is kept separate from Succeeded.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallExecutionStepStatus
{
    Pending,
    Running,
    Succeeded,
    AlreadyAbsent,
    Failed,
    Cancelled,
    RebootRequired
}
