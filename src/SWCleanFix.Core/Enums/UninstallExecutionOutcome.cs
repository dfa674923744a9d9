/*
 * Four overall outcomes of an uninstall execution, including RebootRequired.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallExecutionOutcome
{
    Succeeded,
    Failed,
    Cancelled,
    RebootRequired
}
