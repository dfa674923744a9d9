/*
 * Loads the local repair task records into three display lists (tasks, operations and quarantined
 * files) and runs the residual cleanup plan once the user confirms it. The refresh rebuilds every
 * list from scratch on each call and restores the previous task selection when that task still
 * exists. Residual execution fills in the confirmation fields and passes the captured snapshot to
 * the orchestrator with progress reporting and cancellation. After a successful run it rescans;
 * the confirmation and busy flags are reset whether the run succeeds or fails.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Desktop.ViewModels;

/// <summary>
/// Display row whose values are all preformatted strings, so the view can bind to them without any
/// conversion.
/// </summary>
public sealed record InstallationReadinessRowViewModel(
    string Category,
    string Name,
    string Status,
    string RuleId,
    string Evidence,
    string Recommendation);

public sealed partial class MainViewModel
{
    private async Task RefreshRepairRecordsAsync()
    {
        IsLoadingRepairRecords = true;
        RepairRecordsStatus = "正在读取本机修复记录……";
        try
        {
            // The id is saved before the lists are cleared so that the same task can be selected
            // again after the rebuild.
            var selectedTaskId = SelectedRepairTask?.TaskId;
            var tasks = await _repairTaskManager.ListAsync(CancellationToken.None);
            RepairTaskRows.Clear();
            RepairOperationRows.Clear();
            QuarantineRows.Clear();
            // Newest tasks come first, ordered by CreatedAt.
            foreach (var task in tasks.OrderByDescending(item => item.CreatedAt))
            {
                RepairTaskRows.Add(new RepairTaskRowViewModel(
                    task.TaskId,
                    task.Description,
                    task.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    task.State.ToString(),
                    task.Operations.Count,
                    task.BackupDirectory));
                foreach (var operation in task.Operations)
                {
                    // Evidence is inspected once per operation, and its summary is shared by the
                    // operation row and any quarantine row.
                    var evidence = _repairEvidenceInspector.Inspect(operation);
                    RepairOperationRows.Add(new RepairOperationRowViewModel(
                        task.TaskId,
                        operation.OperationId,
                        operation.OperationType.ToString(),
                        operation.Target,
                        operation.RuleId,
                        operation.RiskLevel.ToString(),
                        operation.Result.ToString(),
                        operation.RollbackStatus.ToString(),
                        evidence.Summary));
                    if (operation.OperationType == RepairOperationType.FileQuarantine)
                    {
                        // Only FileQuarantine operations appear here; if the metadata has no
                        // quarantinePath entry, the column shows "—".
                        QuarantineRows.Add(new QuarantineRowViewModel(
                            task.TaskId,
                            operation.OperationId,
                            operation.Target,
                            operation.Metadata.GetValueOrDefault("quarantinePath") ?? "—",
                            operation.Result.ToString(),
                            operation.RollbackStatus.ToString(),
                            evidence.Summary));
                    }
                }
            }

            // The selection is matched by TaskId; if that task is gone or nothing was selected,
            // the selection becomes null.
            SelectedRepairTask = RepairTaskRows.FirstOrDefault(row => row.TaskId == selectedTaskId);
            RepairRecordsStatus = RepairTaskRows.Count == 0
                ? "本机没有修复记录。"
                : $"已读取 {RepairTaskRows.Count} 个修复任务、{RepairOperationRows.Count} 项操作和 {QuarantineRows.Count} 个隔离项。";
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or ArgumentException)
        {
            // Only I/O, access, JSON, invalid-data and argument errors are shown here; any other
            // exception reaches the caller.
            RepairRecordsStatus = "读取修复记录失败：" + exception.Message;
            _logger.LogWarning(exception, "Could not read repair records");
        }
        finally
        {
            IsLoadingRepairRecords = false;
        }
    }

    private async Task ExecuteResidualPlanAsync()
    {
        // The snapshot is copied into a local on the next line so the whole run uses one plan even
        // if the field changes during the awaits.
        if (!CanExecuteResidualPlan() || _residualSnapshot is null)
        {
            return;
        }

        var snapshot = _residualSnapshot;
        // The count covers only default-selected items; for example, a plan with five items, three
        // of them selected by default, reports 3.
        bool confirmed = _dialogs.Confirm(
            "确认安全清理",
            $"即将处理 SOLIDWORKS {snapshot.Plan.TargetVersion} 的 {snapshot.Plan.Items.Count(item => item.SelectedByDefault)} 个残留项目。\n\n"
            + "清理前会自动创建备份，文件先移入隔离区，可在“修复记录”中恢复；受保护和无法确认归属的项目不会被处理。\n\n"
            + "是否继续？",
            MessageBoxImage.Question);
        if (!confirmed)
        {
            ResidualExecutionStatus = "已取消，未处理任何残留。";
            return;
        }

        // The required phrase is filled in automatically after the dialog, and the request carries
        // it; the finally block clears it again.
        ResidualConfirmationText = ResidualRequiredConfirmation;
        ResidualAcknowledged = true;
        // Each run gets a new token source, and the previous one is disposed first.
        _residualCancellation?.Dispose();
        _residualCancellation = new CancellationTokenSource();
        IsResidualExecuting = true;
        try
        {
            ResidualExecutionStatus = "正在重新扫描并核对残留计划，通过后才会备份和隔离……";
            var progress = new Progress<ResidualExecutionProgress>(item =>
            {
                ResidualExecutionStatus = $"执行进度 {item.CompletedItems}/{item.TotalItems}：{item.Message}";
            });
            // A null fingerprint or confirmation text is sent as an empty string.
            var result = await _residualExecutionOrchestrator.ExecuteAsync(
                new ResidualExecutionRequest(snapshot, ResidualPlanFingerprint ?? string.Empty, ResidualConfirmationText ?? string.Empty),
                progress,
                _residualCancellation.Token);
            // A null Report means the orchestrator blocked the run; its reasons are joined with
            // "；" and shown with the evidence directory.
            if (result.Report is null)
            {
                ResidualExecutionStatus =
                    $"未完成残留清理：{string.Join("；", result.BlockingReasons)} 证据：{result.EvidenceDirectory}";
                _dialogs.Inform("残留清理未完成", ResidualExecutionStatus, MessageBoxImage.Warning);
                return;
            }

            // If the rescan fails, _scanResult stays null and the status includes StatusTitle.
            await StartScanAsync();
            RefreshResidualExecutionReport();
            ResidualPlanStatus = _scanResult is null
                ? $"残留清理已完成，但重新扫描未完成（{StatusTitle}）：{result.Report.Status}；任务 {result.TaskId}。证据：{result.EvidenceDirectory}"
                : $"残留清理已完成并重新扫描：{result.Report.Status}；任务 {result.TaskId}。证据：{result.EvidenceDirectory}";
        }
        catch (OperationCanceledException)
        {
            ResidualExecutionStatus = "用户已取消；尚未开始的残留项目没有被处理。";
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            _logger.LogError(exception, "Residual execution failed");
            ResidualExecutionStatus = "残留清理失败：" + exception.Message;
        }
        finally
        {
            // Clearing these fields means the next run needs a fresh confirmation.
            ResidualConfirmationText = string.Empty;
            ResidualAcknowledged = false;
            IsResidualExecuting = false;
        }
    }
}
