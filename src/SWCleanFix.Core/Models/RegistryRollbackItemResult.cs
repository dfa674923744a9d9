/*
 * Immutable rollback outcome for one operation, giving its status and an Error that may be null.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record RegistryRollbackItemResult(
    string OperationId,
    string RegistryPath,
    string BackupPath,
    RepairRollbackStatus Status,
    string? Error);
