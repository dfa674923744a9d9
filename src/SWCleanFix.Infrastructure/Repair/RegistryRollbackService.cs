/*
 * Restores the registry backups recorded in a finished repair task and marks the task RolledBack
 * once nothing modified remains. RollbackAsync checks rights and rule health and requires a
 * Completed, CompletedWithWarnings or Failed task. It collects successful, rollback-capable
 * backups not already Succeeded or NotRequired and passes each to RollbackOperationAsync in
 * reverse list order. The task is then reloaded and RepairRollbackPolicy decides whether to
 * transition it. The helpers tie a backup path to the task's storage layout and check the file's
 * hash and header.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Repair;

namespace SWCleanFix.Infrastructure.Repair;

public sealed partial class RegistryRollbackService : IRegistryRollbackService
{
    private readonly IRepairTaskManager _taskManager;
    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly ICommandRunner _commandRunner;
    private readonly RepairStorageOptions _storageOptions;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RegistryRollbackService> _logger;

    public RegistryRollbackService(
        IRepairTaskManager taskManager,
        IRepairRuntimeGuard runtimeGuard,
        ICommandRunner commandRunner,
        RepairStorageOptions storageOptions,
        TimeProvider timeProvider,
        ILogger<RegistryRollbackService> logger)
    {
        _taskManager = taskManager;
        _runtimeGuard = runtimeGuard;
        _commandRunner = commandRunner;
        _storageOptions = storageOptions;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<RegistryRollbackResult> RollbackAsync(
        string taskId,
        CancellationToken cancellationToken)
    {
        EnsureRuntimeReady();
        var task = await _taskManager.GetAsync(taskId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。");
        // An Executing task cannot be rolled back; rollback applies only after the task has ended.
        if (task.State is not (RepairTaskState.Completed or RepairTaskState.CompletedWithWarnings or RepairTaskState.Failed))
            throw new InvalidOperationException($"任务状态 {task.State} 不允许回滚注册表。");

        // Reverse makes backups later in the operation list restore before earlier ones, undoing
        // changes in the opposite order.
        var backups = task.Operations.Where(item =>
            item.OperationType == RepairOperationType.RegistryBackup
            && item.Result == RepairOperationResult.Success
            && item.RollbackSupported
            && item.RollbackStatus is not (RepairRollbackStatus.Succeeded or RepairRollbackStatus.NotRequired))
            .Reverse()
            .ToArray();
        // An empty candidate list, including one where every backup is already restored, is an
        // error rather than a no-op.
        if (backups.Length == 0)
            throw new InvalidOperationException("任务中没有可回滚的注册表备份。");

        var results = new List<RegistryRollbackItemResult>();
        foreach (var operation in backups)
        {
            // Cancellation is checked between items. Items already restored stay restored, but the
            // results gathered so far are not returned.
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await RollbackOperationAsync(taskId, operation, cancellationToken).ConfigureAwait(false));
        }

        // The task is reloaded because the per-operation rollbacks update its records, which
        // leaves the earlier snapshot stale.
        var finalTask = await _taskManager.GetAsync(taskId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。");
        // If some operation remains unrestored, the state from before rollback is reported
        // unchanged.
        var finalState = task.State;
        if (RepairRollbackPolicy.AllModifiedOperationsRolledBack(finalTask))
        {
            finalTask = await _taskManager.TransitionAsync(
                    taskId,
                    RepairTaskState.RolledBack,
                    "全部可回滚操作已恢复。",
                    cancellationToken)
                .ConfigureAwait(false);
            finalState = finalTask.State;
        }

        return new RegistryRollbackResult(taskId, finalState, results);
    }

    /// <summary>
    /// The expected path is BackupRoot\taskId\Registry\{OperationId}.reg, e.g.
    /// "C:\Backups\t1\Registry\op7.reg". Both paths go through GetFullPath, so segments such as
    /// ".." resolve before the case-insensitive comparison.
    /// </summary>
    private string GetAndValidateBackupPath(string taskId, RepairOperationRecord operation)
    {
        if (!operation.Metadata.TryGetValue("backupPath", out var backupPath) || string.IsNullOrWhiteSpace(backupPath))
            throw new InvalidDataException("manifest 缺少注册表 backupPath。");
        var expected = Path.GetFullPath(Path.Combine(_storageOptions.BackupRoot, taskId, "Registry", operation.OperationId + ".reg"));
        var actual = Path.GetFullPath(backupPath);
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("注册表备份路径与任务清单不一致。");
        return actual;
    }

    /// <summary>
    /// Checks the 64-character hash, the file's existence, the SHA-256 match and the header line.
    /// Unlike the check in RegistryDeleteService, it does not look for the target root key line.
    /// </summary>
    private static async Task VerifyBackupAsync(string backupPath, RepairOperationRecord operation, CancellationToken cancellationToken)
    {
        if (!operation.Metadata.TryGetValue("sha256", out var expectedHash) || expectedHash.Length != 64 || !File.Exists(backupPath))
            throw new InvalidDataException("注册表备份或 SHA256 证据缺失。");
        await using var stream = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("注册表备份 SHA256 校验失败，禁止导入。");
        // Rewinds after hashing so that the header is read from the start of the file.
        stream.Position = 0;
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(header, RegistryBackupService.RegistryFileHeader, StringComparison.Ordinal))
            throw new InvalidDataException("注册表备份文件头校验失败，禁止导入。");
    }

    private void EnsureRuntimeReady()
    {
        if (!_runtimeGuard.IsAdministrator)
            throw new UnauthorizedAccessException("注册表恢复需要管理员权限。");
        if (!_runtimeGuard.RulesHealthy)
            throw new InvalidOperationException("规则库未通过校验，全部修复能力已禁用。");
    }

    /// <summary>
    /// Turns CR and LF into spaces, trims the text and caps it at 500 characters.
    /// </summary>
    private static string Sanitize(string? value)
    {
        var text = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= 500 ? text : text[..500];
    }
}
