/*
 * Exports one registry tree with reg.exe into the task's backup folder and records the export as a
 * repair operation through the task manager. The operation is added before anything is written, so
 * its id can name the ".reg" file and the same record can later be marked Success or BackupFailed.
 * After export, the file must start with the registry editor header and contain the exported root
 * key line. Its size and SHA-256 are then returned, and the path, hash and registry view stay in
 * the operation metadata for evidence checks and rollback.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

/// <summary>
/// 用 reg.exe export 把注册表根树导出到 BackupRoot/&lt;taskId&gt;/Registry/&lt;operationId&gt;.reg，
/// 校验文件头和根键后记录 backupPath、sha256 和 registryView，供删除前复核和回滚使用。
/// </summary>
public sealed class RegistryBackupService : IRegistryBackupService
{
    /// <summary>
    /// Exact first line expected of an exported .reg file. It is compared ordinally, so case and
    /// spacing must match.
    /// </summary>
    internal const string RegistryFileHeader = "Windows Registry Editor Version 5.00";
    private readonly IRepairTaskManager _taskManager;
    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly ICommandRunner _commandRunner;
    private readonly RepairStorageOptions _storageOptions;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RegistryBackupService> _logger;

    public RegistryBackupService(
        IRepairTaskManager taskManager,
        IRepairRuntimeGuard runtimeGuard,
        ICommandRunner commandRunner,
        RepairStorageOptions storageOptions,
        TimeProvider timeProvider,
        ILogger<RegistryBackupService> logger)
    {
        _taskManager = taskManager;
        _runtimeGuard = runtimeGuard;
        _commandRunner = commandRunner;
        _storageOptions = storageOptions;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<RegistryBackupResult> BackupAsync(
        string taskId,
        RegistryBackupRequest request,
        CancellationToken cancellationToken)
    {
        // These checks run before any operation is recorded, so a refused backup leaves no entry
        // in the task.
        if (!_runtimeGuard.IsAdministrator)
            throw new UnauthorizedAccessException("注册表备份需要管理员权限。");
        if (!_runtimeGuard.RulesHealthy)
            throw new InvalidOperationException("规则库未通过校验，全部修复能力已禁用。");
        if (string.IsNullOrWhiteSpace(request.RuleId))
            throw new ArgumentException("注册表备份必须关联 RuleId。", nameof(request));

        // Surrounding spaces and backslashes are removed, so " \Software\Vendor\ " becomes
        // "Software\Vendor". For any hive other than CurrentUser, registryPath is then
        // "HKLM\Software\Vendor".
        var keyPath = request.KeyPath.Trim().Trim('\\');
        var registryPath = (request.Hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM") + "\\" + keyPath;
        // The view is stored now because the rollback import reads "registryView" back to pass the
        // same /reg switch to reg.exe.
        var operation = await _taskManager.AddOperationAsync(
            taskId,
            new CreateRepairOperationRequest(
                RepairOperationType.RegistryBackup,
                registryPath,
                request.RuleId,
                request.RiskLevel,
                Metadata: new Dictionary<string, string> { ["registryView"] = request.View.ToString() },
                OriginalState: "注册表根树存在，删除前导出完整备份。",
                RollbackSupported: true),
            cancellationToken).ConfigureAwait(false);
        // One file per operation id, so repeated backups of the same key within one task do not
        // overwrite each other.
        var backupPath = Path.Combine(_storageOptions.BackupRoot, taskId, "Registry", operation.OperationId + ".reg");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
            // "/y" lets reg.exe replace an existing file without prompting. Timeouts and non-zero
            // exit codes arrive as TimeoutException and InvalidOperationException, both handled by
            // the catch below.
            await RegistryCommand.RunAsync(_commandRunner, ["export", registryPath, backupPath, "/y"], request.View, cancellationToken)
                .ConfigureAwait(false);

            // For the example above the expected line is "[HKEY_LOCAL_MACHINE\Software\Vendor]".
            // It may appear on any line and is matched ignoring case and surrounding whitespace.
            var exportedRoot = (request.Hive == RegistryHiveTarget.CurrentUser ? "[HKEY_CURRENT_USER\\" : "[HKEY_LOCAL_MACHINE\\") + keyPath + "]";
            // ReadAllLinesAsync detects the encoding from a byte-order mark, so the header
            // comparison works on decoded text.
            var lines = await File.ReadAllLinesAsync(backupPath, cancellationToken).ConfigureAwait(false);
            if (lines.Length == 0 || !string.Equals(lines[0], RegistryFileHeader, StringComparison.Ordinal)
                || !lines.Any(line => string.Equals(line.Trim(), exportedRoot, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("注册表备份文件头或目标根键校验失败。");

            var size = new FileInfo(backupPath).Length;
            // Uppercase hex digest of the whole file, the same form RepairEvidenceInspector
            // recomputes for registry backups.
            var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(backupPath, cancellationToken).ConfigureAwait(false)));
            var completedAt = _timeProvider.GetLocalNow();
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.Result = RepairOperationResult.Success;
                item.CompletedAt = completedAt;
                item.Metadata["backupPath"] = backupPath;
                item.Metadata["sha256"] = hash;
                item.NewState = "注册表根树备份已导出并校验。";
            }, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Exported registry root {RegistryPath} for task {TaskId}", registryPath, taskId);
            return new RegistryBackupResult(taskId, operation.OperationId, registryPath, backupPath, size, hash);
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or InvalidOperationException
            or TimeoutException
            or OperationCanceledException)
        {
            // The failure is recorded with CancellationToken.None, so a cancelled backup is still
            // marked BackupFailed before the original exception is rethrown. Exceptions of types
            // outside the filter skip this update entirely.
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.Result = RepairOperationResult.BackupFailed;
                item.CompletedAt = _timeProvider.GetLocalNow();
                item.Error = "Backup: " + exception.Message;
            }, CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(exception, "Registry backup failed for task {TaskId} target {Target}", taskId, registryPath);
            throw;
        }
    }
}
