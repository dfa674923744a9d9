/*
 * Deletes a registry root tree only after it has been backed up within the same repair task.
 * DeleteBackedUpRootAsync first checks administrator rights and rule health and validates the
 * request against approved roots. It then finds exactly one successful, rollback-capable backup
 * whose target and view match, and re-verifies that file. Next it records the delete intent, runs
 * reg.exe delete with a two-minute limit and records completion on the same operation. Failures
 * and cancellation are recorded on that operation and then rethrown.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Residual;

namespace SWCleanFix.Infrastructure.Repair;

public sealed class RegistryDeleteService : IRegistryDeleteService
{
    private readonly IRepairTaskManager _taskManager;
    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly ICommandRunner _commandRunner;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RegistryDeleteService> _logger;

    public RegistryDeleteService(
        IRepairTaskManager taskManager,
        IRepairRuntimeGuard runtimeGuard,
        ICommandRunner commandRunner,
        TimeProvider timeProvider,
        ILogger<RegistryDeleteService> logger)
    {
        _taskManager = taskManager;
        _runtimeGuard = runtimeGuard;
        _commandRunner = commandRunner;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<RegistryDeleteResult> DeleteBackedUpRootAsync(
        string taskId,
        RegistryDeleteRequest request,
        CancellationToken cancellationToken)
    {
        // These checks run before the task lookup, so a process without administrator rights fails
        // with UnauthorizedAccessException without reading or touching the task store.
        EnsureRuntimeReady();
        ValidateRequest(request);
        // For example, CurrentUser with key " \Software\X\ " becomes "HKCU\Software\X". The
        // backup's Target must equal this string, ignoring case.
        var registryPath = BuildRegistryPath(request.Hive, request.KeyPath);
        var task = await _taskManager.GetAsync(taskId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。");
        // Deletion is allowed only while the task is Executing.
        if (task.State != RepairTaskState.Executing)
            throw new InvalidOperationException($"任务状态 {task.State} 不允许删除注册表根树。");

        // SingleOrDefault returns null when nothing matches and throws if two backups match,
        // before any failure is recorded. registryView must equal request.View's enum name
        // case-sensitively, so a backup taken in another view does not qualify.
        var backup = task.Operations.SingleOrDefault(item =>
            item.OperationType == RepairOperationType.RegistryBackup
            && item.Result == RepairOperationResult.Success
            && item.RollbackSupported
            && string.Equals(item.Target, registryPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                item.Metadata.GetValueOrDefault("registryView"),
                request.View.ToString(),
                StringComparison.Ordinal));
        if (backup is null)
            throw new InvalidOperationException("目标根树没有唯一、成功且可回滚的注册表备份，禁止删除。");

        // The backup is rehashed right before deletion, so a file changed or removed since the
        // backup step stops the delete.
        await VerifyBackupImmediatelyBeforeDeleteAsync(
            backup,
            request,
            cancellationToken).ConfigureAwait(false);
        var intentAt = _timeProvider.GetLocalNow();
        // The intent and target version are stored before reg.exe runs, so the operation record
        // shows an attempted delete even if later steps never complete.
        await _taskManager.UpdateOperationAsync(taskId, backup.OperationId, item =>
        {
            item.Metadata["deleteIntentRecordedAt"] = intentAt.ToString("O");
            item.Metadata["deleteTargetVersion"] = request.TargetVersion;
            item.NewState = "注册表删除意图已记录；备份已重新校验。";
        }, cancellationToken).ConfigureAwait(false);

        try
        {
            // /f suppresses reg.exe's confirmation prompt. For a View other than Registry32 or
            // Registry64, no /reg switch is added and reg.exe uses its default view.
            var arguments = new List<string> { "delete", registryPath, "/f" };
            if (request.View == RegistryViewTarget.Registry32)
                arguments.Add("/reg:32");
            else if (request.View == RegistryViewTarget.Registry64)
                arguments.Add("/reg:64");
            // reg.exe is run from the system directory by full path rather than found through a
            // PATH search.
            var result = await _commandRunner.RunAsync(new CommandExecutionRequest(
                Path.Combine(Environment.SystemDirectory, "reg.exe"),
                arguments,
                TimeSpan.FromMinutes(2)), cancellationToken).ConfigureAwait(false);
            // A timeout is reported before the exit code is examined.
            if (result.TimedOut)
                throw new TimeoutException("注册表删除超过两分钟，已终止。");
            if (result.ExitCode != 0)
                throw new InvalidOperationException($"reg.exe delete 返回退出代码 {result.ExitCode}：{Sanitize(result.StandardError)}");

            // The same timestamp goes into the metadata and the returned result.
            var completedAt = _timeProvider.GetLocalNow();
            await _taskManager.UpdateOperationAsync(taskId, backup.OperationId, item =>
            {
                item.Metadata["targetDeleted"] = bool.TrueString;
                item.Metadata["deletedAt"] = completedAt.ToString("O");
                item.NewState = "目标注册表根树已删除；可使用已验证备份回滚。";
            }, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning(
                "Deleted backed-up registry root {RegistryPath} for task {TaskId}",
                registryPath,
                taskId);
            return new RegistryDeleteResult(taskId, backup.OperationId, registryPath, true, completedAt);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None is used inside RecordDeleteFailureAsync, so this record is
            // still written although the caller's token is already cancelled.
            await RecordDeleteFailureAsync(
                taskId,
                backup.OperationId,
                "删除操作已取消；必须复扫并按需回滚。").ConfigureAwait(false);
            throw;
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or InvalidOperationException
            or TimeoutException)
        {
            await RecordDeleteFailureAsync(
                taskId,
                backup.OperationId,
                exception.GetType().Name + ": " + exception.Message).ConfigureAwait(false);
            _logger.LogError(
                exception,
                "Registry delete failed for task {TaskId} target {Target}",
                taskId,
                registryPath);
            throw;
        }
    }

    /// <summary>
    /// Requires the backup file to exist, the stored hash to be 64 characters (hex SHA-256) and to
    /// match case-insensitively, the first line to equal RegistryBackupService.RegistryFileHeader,
    /// and a later line to equal the bracketed long hive name, e.g.
    /// "[HKEY_LOCAL_MACHINE\Software\X]".
    /// </summary>
    private async Task VerifyBackupImmediatelyBeforeDeleteAsync(
        RepairOperationRecord operation,
        RegistryDeleteRequest request,
        CancellationToken cancellationToken)
    {
        var backupPath = operation.Metadata.GetValueOrDefault("backupPath") ?? string.Empty;
        var expectedHash = operation.Metadata.GetValueOrDefault("sha256") ?? string.Empty;
        if (!File.Exists(backupPath) || expectedHash.Length != 64)
            throw new InvalidDataException("删除前注册表备份或 SHA256 证据缺失。");
        await using var stream = new FileStream(
            backupPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var actualHash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("删除前注册表备份 SHA256 校验失败。");
        // Hashing read the stream to its end, so it is rewound before the text is read. leaveOpen
        // is set because the await using statement owns the stream.
        stream.Position = 0;
        using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        // The header line has already been consumed, so the root-key search covers only the lines
        // after it.
        var content = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var exportedRoot = request.Hive == RegistryHiveTarget.CurrentUser
            ? @"[HKEY_CURRENT_USER\" + request.KeyPath.Trim().Trim('\\') + "]"
            : @"[HKEY_LOCAL_MACHINE\" + request.KeyPath.Trim().Trim('\\') + "]";
        // Empty lines are dropped and each line is trimmed before a case-insensitive comparison.
        var rootFound = content
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(line => string.Equals(line.Trim(), exportedRoot, StringComparison.OrdinalIgnoreCase));
        if (!string.Equals(header, RegistryBackupService.RegistryFileHeader, StringComparison.Ordinal)
            || !rootFound)
            throw new InvalidDataException("删除前注册表备份文件头或目标根键校验失败。");
    }

    /// <summary>
    /// A blank RuleId, or a root that RegistryResidualRootPlanBuilder does not approve for this
    /// version, hive, view and key, rejects the request before any task is loaded.
    /// </summary>
    private static void ValidateRequest(RegistryDeleteRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.RuleId))
            throw new ArgumentException("注册表删除必须关联 RuleId。", nameof(request));
        if (!RegistryResidualRootPlanBuilder.IsApprovedExecutionRoot(
            request.TargetVersion,
            request.Hive,
            request.View,
            request.KeyPath))
            throw new InvalidOperationException("注册表目标不是经批准的版本专属根树，禁止删除。");
    }

    /// <summary>
    /// Runs first in the public method, so both conditions are checked before any other work.
    /// </summary>
    private void EnsureRuntimeReady()
    {
        if (!_runtimeGuard.IsAdministrator)
            throw new UnauthorizedAccessException("注册表删除需要管理员权限。");
        if (!_runtimeGuard.RulesHealthy)
            throw new InvalidOperationException("规则库未通过校验，全部修复能力已禁用。");
    }

    /// <summary>
    /// Appends to any existing error. For example, an Error of "X" becomes "X | Delete:
    /// TimeoutException: ...". The update uses CancellationToken.None so it is written even after
    /// cancellation.
    /// </summary>
    private async Task RecordDeleteFailureAsync(string taskId, string operationId, string error)
    {
        await _taskManager.UpdateOperationAsync(taskId, operationId, item =>
        {
            item.Metadata["deleteFailed"] = bool.TrueString;
            item.Error = string.IsNullOrWhiteSpace(item.Error)
                ? "Delete: " + error
                : item.Error + " | Delete: " + error;
        }, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Any hive other than CurrentUser maps to HKLM.
    /// </summary>
    private static string BuildRegistryPath(RegistryHiveTarget hive, string keyPath) =>
        (hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM") + "\\" + keyPath.Trim().Trim('\\');

    /// <summary>
    /// CR and LF become spaces and the text is trimmed. A 600-character result keeps only its first
    /// 500 characters.
    /// </summary>
    private static string Sanitize(string? value)
    {
        var text = (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= 500 ? text : text[..500];
    }
}
