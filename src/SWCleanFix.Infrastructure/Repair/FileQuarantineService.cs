/*
 * Moves a file or directory approved by the safety policy into quarantine and moves it back on
 * request, recording every step in the repair task manifest through the task manager.
 * QuarantineAsync snapshots the target (counts, size, timestamps, attributes, access rules,
 * content hash), adds an operation, stores the destination before moving, and then marks the
 * operation Success or Failed. RollbackAsync picks eligible quarantine operations and restores
 * each through RestoreAsync. It moves the task to RolledBack only when the rollback policy reports
 * every modified operation restored. Both entry points first require administrator rights and
 * healthy rules.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Repair;

namespace SWCleanFix.Infrastructure.Repair;

/// <summary>
/// 把通过安全策略的文件或目录整体移入 QuarantineRoot/&lt;taskId&gt;，不做永久删除；
/// 回滚时移回原位置，原位置已有内容时不覆盖，而是恢复到旁边的冲突路径。
/// </summary>
public sealed class FileQuarantineService : IFileQuarantineService
{
    private readonly IRepairTaskManager _taskManager;
    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly IRepairSafetyPolicy _safetyPolicy;
    private readonly RepairStorageOptions _storageOptions;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<FileQuarantineService> _logger;

    public FileQuarantineService(
        IRepairTaskManager taskManager,
        IRepairRuntimeGuard runtimeGuard,
        IRepairSafetyPolicy safetyPolicy,
        RepairStorageOptions storageOptions,
        TimeProvider timeProvider,
        ILogger<FileQuarantineService> logger)
    {
        _taskManager = taskManager;
        _runtimeGuard = runtimeGuard;
        _safetyPolicy = safetyPolicy;
        _storageOptions = storageOptions;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public async Task<FileQuarantineResult> QuarantineAsync(
        string taskId,
        FileQuarantineRequest request,
        CancellationToken cancellationToken)
    {
        // Checked before validation, so nothing is recorded without administrator rights and
        // healthy rules.
        EnsureRuntimeReady();
        // The path returned by the policy, not a request field, is what gets snapshotted and
        // moved.
        var source = _safetyPolicy.ValidateFileQuarantine(request, _storageOptions)
            ?? throw new InvalidOperationException("安全策略未返回隔离目标。");
        // Path.Exists accepts both files and directories.
        if (!Path.Exists(source))
            throw new FileNotFoundException("隔离目标不存在。", source);

        // Taken before the operation is recorded; for a directory this reads and hashes every
        // file, which can take a long time on large trees.
        var snapshot = CreateSnapshot(source);
        // Recorded with rollback support and an original state holding counts such as 12 files, 3
        // directories and 40960 bytes. The itemType stored in Metadata is what Move relies on
        // during rollback.
        var operation = await _taskManager.AddOperationAsync(
            taskId,
            new CreateRepairOperationRequest(
                RepairOperationType.FileQuarantine,
                source,
                request.RuleId,
                request.RiskLevel,
                Metadata: new Dictionary<string, string>
                {
                    ["itemType"] = snapshot.ItemType,
                    ["sha256"] = snapshot.ContentHash ?? string.Empty,
                    ["hashStrategy"] = snapshot.HashStrategy,
                    ["product"] = request.Product,
                    ["version"] = request.Version,
                    ["reason"] = request.Reason
                },
                OriginalState: $"{snapshot.ItemType}：{snapshot.FileCount} 个文件，{snapshot.DirectoryCount} 个目录，{snapshot.TotalSize} 字节",
                RollbackSupported: true),
            cancellationToken).ConfigureAwait(false);
        // Layout is QuarantineRoot\taskId\operationId\name. With root D:\Q, task T1, operation O7
        // and source C:\A\cache, the item lands at D:\Q\T1\O7\cache, so same-named items from
        // different operations never collide.
        var quarantinePath = Path.Combine(_storageOptions.QuarantineRoot, taskId, operation.OperationId, Path.GetFileName(source));

        try
        {
            // Creates only the operation folder; Move creates the item itself.
            Directory.CreateDirectory(Path.GetDirectoryName(quarantinePath)!);
            // The destination is saved before moving, so the manifest already names where the
            // content may be if the move fails partway.
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
                item.Metadata["quarantinePath"] = quarantinePath, cancellationToken).ConfigureAwait(false);
            Move(source, quarantinePath, snapshot.ItemType);
            var completedAt = _timeProvider.GetLocalNow();
            // CancellationToken.None here and in the failure path keeps a completed move or a
            // failure from going unrecorded because of a late cancellation. The targetMoved flag
            // also makes the item eligible for rollback.
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.Metadata["targetMoved"] = bool.TrueString;
                item.Result = RepairOperationResult.Success;
                item.CompletedAt = completedAt;
                item.NewState = "已移入隔离区：" + quarantinePath;
            }, CancellationToken.None).ConfigureAwait(false);
            _logger.LogWarning("Quarantined {Source} to {QuarantinePath} for task {TaskId}", source, quarantinePath, taskId);
            return new FileQuarantineResult(taskId, operation.OperationId, source, quarantinePath, snapshot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Only I/O, access and cancellation failures are recorded as Failed; the exception is
            // rethrown in every case.
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.Result = RepairOperationResult.Failed;
                item.CompletedAt = _timeProvider.GetLocalNow();
                item.Error = "Quarantine: " + exception.Message;
            }, CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(exception, "Quarantine failed for task {TaskId} target {Source}", taskId, source);
            throw;
        }
    }

    public async Task<FileRollbackResult> RollbackAsync(string taskId, CancellationToken cancellationToken)
    {
        EnsureRuntimeReady();
        var task = await _taskManager.GetAsync(taskId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。");
        // Only finished tasks can be rolled back: Completed, CompletedWithWarnings or Failed.
        if (task.State is not (RepairTaskState.Completed or RepairTaskState.CompletedWithWarnings or RepairTaskState.Failed))
            throw new InvalidOperationException($"任务状态 {task.State} 不允许回滚隔离项。");

        // Eligible items are quarantine operations with rollback support that either succeeded or
        // at least moved their target, excluding ones already restored or marked not required. A
        // previously failed rollback is therefore tried again. Items are restored in reverse of
        // the manifest's recorded order.
        var operations = task.Operations.Where(item =>
                item.OperationType == RepairOperationType.FileQuarantine
                && item.RollbackSupported
                && (item.Result == RepairOperationResult.Success
                    || string.Equals(item.Metadata.GetValueOrDefault("targetMoved"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
                && item.RollbackStatus is not (RepairRollbackStatus.Succeeded or RepairRollbackStatus.SucceededWithConflictPath or RepairRollbackStatus.NotRequired))
            .Reverse()
            .ToArray();
        // Throws both when nothing was quarantined and when everything was already restored.
        if (operations.Length == 0)
            throw new InvalidOperationException("任务中没有可回滚的隔离项。");

        var items = new List<FileRollbackItemResult>();
        foreach (var operation in operations)
        {
            // Cancellation is honoured only between items; each restore runs to completion.
            cancellationToken.ThrowIfCancellationRequested();
            items.Add(await RestoreAsync(taskId, operation).ConfigureAwait(false));
        }

        // Reloaded because RestoreAsync changed the records through the task manager, which leaves
        // the earlier copy stale.
        var finalTask = await _taskManager.GetAsync(taskId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。");
        // If the policy finds anything still unrestored, the task keeps its state and the per-item
        // results report what failed.
        if (RepairRollbackPolicy.AllModifiedOperationsRolledBack(finalTask))
        {
            finalTask = await _taskManager.TransitionAsync(taskId, RepairTaskState.RolledBack, "全部可回滚操作已恢复。", cancellationToken)
                .ConfigureAwait(false);
        }

        return new FileRollbackResult(taskId, finalTask.State, items);
    }

    private async Task<FileRollbackItemResult> RestoreAsync(string taskId, RepairOperationRecord operation)
    {
        try
        {
            // GetFullPath resolves .. segments before the prefix check, so a stored path cannot
            // climb out of the operation folder.
            var quarantinePath = Path.GetFullPath(operation.Metadata.GetValueOrDefault("quarantinePath") ?? string.Empty);
            // The trailing separator stops a sibling such as ...\T1\O70\x from matching the root
            // ...\T1\O7.
            var expectedRoot = Path.GetFullPath(Path.Combine(_storageOptions.QuarantineRoot, taskId, operation.OperationId)) + Path.DirectorySeparatorChar;
            if (!quarantinePath.StartsWith(expectedRoot, StringComparison.OrdinalIgnoreCase) || !Path.Exists(quarantinePath))
                throw new InvalidDataException("隔离项不存在或不在本任务的隔离目录中。");

            var restoredPath = operation.Target;
            var status = RepairRollbackStatus.Succeeded;
            // With C:\A\cache occupied, the item goes to C:\A\cache.restored-O7. If that is also
            // occupied, an IOException is thrown and recorded as a failed rollback.
            if (Path.Exists(restoredPath))
            {
                restoredPath = operation.Target + ".restored-" + operation.OperationId;
                status = RepairRollbackStatus.SucceededWithConflictPath;
                if (Path.Exists(restoredPath))
                    throw new IOException("原位置和冲突恢复位置都已存在内容，拒绝覆盖：" + restoredPath);
            }

            // Recreates the original parent folders if they were removed after quarantine.
            Directory.CreateDirectory(Path.GetDirectoryName(restoredPath)!);
            // A missing itemType becomes an empty string, which Move treats as a directory.
            Move(quarantinePath, restoredPath, operation.Metadata.GetValueOrDefault("itemType") ?? string.Empty);
            var restoredAt = _timeProvider.GetLocalNow();
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item =>
            {
                item.RollbackStatus = status;
                item.Metadata["restoredPath"] = restoredPath;
                // The round-trip "O" format keeps the offset and full precision.
                item.Metadata["rolledBackAt"] = restoredAt.ToString("O");
                item.NewState = status == RepairRollbackStatus.Succeeded
                    ? "已从隔离区恢复到原位置。"
                    : "原位置已有内容，未覆盖；已恢复到冲突路径：" + restoredPath;
            }, CancellationToken.None).ConfigureAwait(false);
            return new FileRollbackItemResult(operation.OperationId, operation.Target, restoredPath, status, null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The failure is recorded on the operation and returned as a Failed item instead of
            // being thrown, so the remaining items are still attempted.
            await _taskManager.UpdateOperationAsync(taskId, operation.OperationId, item => item.RecordRollbackFailure(exception.Message), CancellationToken.None)
                .ConfigureAwait(false);
            _logger.LogError(exception, "Quarantine rollback failed for task {TaskId} target {Target}", taskId, operation.Target);
            return new FileRollbackItemResult(operation.OperationId, operation.Target, null, RepairRollbackStatus.Failed, exception.Message);
        }
    }

    /// <summary>文件为内容 SHA256；目录为按相对路径排序的“路径|大小|SHA256”清单的 SHA256。</summary>
    internal static string ComputeContentHash(string path)
    {
        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }

        // Relative paths use forward slashes and are sorted ordinally, so the tree hash does not
        // depend on enumeration order. Empty subdirectories add no line, and an empty directory
        // hashes the empty string.
        var lines = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(path, file).Replace('\\', '/') + "|" + new FileInfo(file).Length + "|" + ComputeContentHash(file))
            .Order(StringComparer.Ordinal);
        // The joined lines are UTF-8 encoded before hashing. For example, a tree with a.txt of 3
        // bytes and sub\b.bin of 10 bytes hashes the lines a.txt|3|hash and sub/b.bin|10|hash
        // joined by a newline.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', lines))));
    }

    private static FileInventorySnapshot CreateSnapshot(string path)
    {
        // Anything that is not a file is treated as a directory; the caller has already confirmed
        // that the path exists.
        var isFile = File.Exists(path);
        FileSystemInfo info = isFile ? new FileInfo(path) : new DirectoryInfo(path);
        // Files at every depth count toward TotalSize and FileCount, and DirectoryCount likewise
        // counts nested directories.
        var files = isFile ? [(FileInfo)info] : ((DirectoryInfo)info).GetFiles("*", SearchOption.AllDirectories);
        // Only the access rules (DACL) go into the SDDL, not owner, group or audit entries; off
        // Windows the field stays empty.
        return new FileInventorySnapshot
        {
            FullPath = path,
            ItemType = isFile ? "File" : "Directory",
            TotalSize = files.Sum(file => file.Length),
            FileCount = files.Length,
            DirectoryCount = isFile ? 0 : ((DirectoryInfo)info).GetDirectories("*", SearchOption.AllDirectories).Length,
            CreationTimeUtc = info.CreationTimeUtc,
            LastWriteTimeUtc = info.LastWriteTimeUtc,
            Attributes = info.Attributes,
            SecurityDescriptorSddl = OperatingSystem.IsWindows()
                ? (isFile ? ((FileInfo)info).GetAccessControl() : (FileSystemSecurity)((DirectoryInfo)info).GetAccessControl())
                    .GetSecurityDescriptorSddlForm(AccessControlSections.Access)
                : string.Empty,
            ContentHash = ComputeContentHash(path),
            HashStrategy = isFile ? "SHA256" : "SHA256-Tree"
        };
    }

    /// <summary>
    /// File.Move is called without overwrite and Directory.Move never overwrites, so an existing
    /// destination throws. Any itemType other than "File" is handled as a directory.
    /// </summary>
    private static void Move(string source, string destination, string itemType)
    {
        // A shared drive root, such as C:\ for both paths, allows a direct directory move; D:\ to
        // C:\ takes the copy path.
        if (itemType == "File")
            File.Move(source, destination);
        else if (string.Equals(Path.GetPathRoot(Path.GetFullPath(source)), Path.GetPathRoot(Path.GetFullPath(destination)), StringComparison.OrdinalIgnoreCase))
            Directory.Move(source, destination);
        else
        {
            // Directory.Move 不能跨卷：先完整复制到目标，再删除源目录。
            Directory.CreateDirectory(destination);
            // Subdirectories are created first so that empty ones survive the copy.
            foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
            // Copies run without overwrite. If one fails, the source is still intact and only a
            // partial destination is left.
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
            // The source is deleted only after every file has been copied.
            Directory.Delete(source, true);
        }
    }

    private void EnsureRuntimeReady()
    {
        // Shared by both entry points and runs before any manifest or file change.
        if (!_runtimeGuard.IsAdministrator)
            throw new UnauthorizedAccessException("隔离和恢复需要管理员权限。");
        if (!_runtimeGuard.RulesHealthy)
            throw new InvalidOperationException("规则库未通过校验，全部修复能力已禁用。");
    }
}
