/*
 * Nine results of a repair operation, including backup failure and risk blocking.
 */
namespace SWCleanFix.Core.Enums;

public enum RepairOperationResult
{
    Pending,
    InProgress,
    Success,
    Skipped,
    Failed,
    Cancelled,
    BackupFailed,
    RiskBlocked,
    ConfirmationRequired
}
