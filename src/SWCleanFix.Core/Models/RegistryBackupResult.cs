/*
 * Immutable result of one registry backup, linking task and operation IDs to the backup file's
 * path, size and Sha256 string.
 */
namespace SWCleanFix.Core.Models;

public sealed record RegistryBackupResult(string TaskId, string OperationId, string RegistryPath, string BackupPath, long FileSize, string Sha256);
