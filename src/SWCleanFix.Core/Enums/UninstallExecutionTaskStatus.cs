/*
 * Six states of an uninstall execution task, including WaitingForReboot.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallExecutionTaskStatus
{
    Created,
    Running,
    Completed,
    Failed,
    Cancelled,
    WaitingForReboot
}
