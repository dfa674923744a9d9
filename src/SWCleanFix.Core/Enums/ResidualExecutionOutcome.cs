/*
 * Five outcomes for one residual target, including Protected and WaitingForReboot.
 */
namespace SWCleanFix.Core.Enums;

public enum ResidualExecutionOutcome
{
    Succeeded,
    Skipped,
    Failed,
    Protected,
    WaitingForReboot
}
