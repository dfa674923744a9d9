/*
 * Restores one registry tree from the ".reg" file recorded for a backup operation, importing it
 * with reg.exe under the view saved at backup time. The backup path is resolved and the file
 * verified before the import runs, and the outcome is written back to the operation's rollback
 * status. Failures of the filtered exception types are recorded on the operation and returned as a
 * Failed item result rather than thrown.
 */
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

public sealed partial class RegistryRollbackService
{
    private async Task<RegistryRollbackItemResult> RollbackOperationAsync(
        string taskId,
        RepairOperationRecord operation,
        CancellationToken cancellationToken)
    {
        // Starts empty so the failure result can still be built when resolving the path itself
        // throws.
        var backupPath = string.Empty;
        try
        {
            backupPath = GetAndValidateBackupPath(taskId, operation);
            await VerifyBackupAsync(backupPath, operation, cancellationToken).ConfigureAwait(false);
            // When "registryView" is missing or cannot be parsed, the view keeps the enum's
            // default value.
            Enum.TryParse<RegistryViewTarget>(operation.Metadata.GetValueOrDefault("registryView"), out var view);
            await RegistryCommand.RunAsync(_commandRunner, ["import", backupPath], view, cancellationToken).ConfigureAwait(false);

            var restoredAt = _timeProvider.GetLocalNow();
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.RollbackStatus = RepairRollbackStatus.Succeeded;
                item.Metadata["rolledBackAt"] = restoredAt.ToString("O");
                item.NewState = "已从校验通过的备份导入注册表根树。";
            }, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning("Restored registry root {RegistryPath} for task {TaskId}", operation.Target, taskId);
            return new RegistryRollbackItemResult(operation.OperationId, operation.Target, backupPath, RepairRollbackStatus.Succeeded, null);
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or InvalidOperationException
            or TimeoutException)
        {
            // CancellationToken.None lets the failure be recorded even after the token is
            // cancelled. Cancellation exceptions are not in the filter, so they propagate to the
            // caller without being recorded.
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item => item.RecordRollbackFailure(exception.Message), CancellationToken.None)
                .ConfigureAwait(false);
            _logger.LogError(exception, "Registry rollback failed for task {TaskId} target {Target}", taskId, operation.Target);
            return new RegistryRollbackItemResult(operation.OperationId, operation.Target, backupPath, RepairRollbackStatus.Failed, exception.Message);
        }
    }
}
