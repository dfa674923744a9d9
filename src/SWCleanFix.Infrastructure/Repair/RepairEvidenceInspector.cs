/*
 * Checks that the file behind a registry backup or file quarantine operation still exists and
 * still hashes to the SHA-256 stored in its metadata. Every other operation type passes without a
 * check. A missing metadata value, a missing location, a hash mismatch or a read error each
 * produce a failed evidence result instead of an exception.
 */
using System.Security.Cryptography;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

/// <summary>核对修复操作记录的物理证据：备份文件或隔离（恢复）位置仍存在，且 SHA256 与记录一致。</summary>
public sealed class RepairEvidenceInspector
{
    public RepairOperationEvidence Inspect(RepairOperationRecord operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (operation.OperationType is not (RepairOperationType.RegistryBackup or RepairOperationType.FileQuarantine))
        {
            return new RepairOperationEvidence(true, "该操作没有需要核对的文件证据。");
        }

        var expected = operation.Metadata.GetValueOrDefault("sha256");
        // Registry backups are checked at "backupPath". A quarantine whose rollback succeeded,
        // with or without a conflict path, is checked where it was restored. Any other quarantine
        // is checked at its quarantine location.
        var path = operation.Metadata.GetValueOrDefault(
            operation.OperationType == RepairOperationType.RegistryBackup ? "backupPath"
            : operation.RollbackStatus is RepairRollbackStatus.Succeeded or RepairRollbackStatus.SucceededWithConflictPath ? "restoredPath"
            : "quarantinePath");

        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(expected))
        {
            return new RepairOperationEvidence(false, "操作记录缺少证据路径或 SHA256。", path, expected);
        }

        try
        {
            // Path.Exists is true for either a file or a directory.
            if (!Path.Exists(path))
            {
                return new RepairOperationEvidence(false, "证据位置不存在：" + path, path, expected);
            }

            // Registry backups hash the raw file bytes, matching RegistryBackupService.
            // Quarantined items use FileQuarantineService.ComputeContentHash instead.
            var actual = operation.OperationType == RepairOperationType.RegistryBackup
                ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
                : FileQuarantineService.ComputeContentHash(path);
            // Compared ignoring case, so an uppercase hex digest matches a lowercase record.
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                ? new RepairOperationEvidence(true, "证据存在且 SHA256 一致。", path, expected, actual)
                : new RepairOperationEvidence(false, "证据 SHA256 与记录不一致。", path, expected, actual);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new RepairOperationEvidence(false, "无法读取证据：" + exception.Message, path, expected);
        }
    }
}
