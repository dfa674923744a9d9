/*
 * Immutable rollback summary holding the task ID, the final task state and a read-only list of
 * per-item results.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record RegistryRollbackResult(
    string TaskId,
    RepairTaskState FinalState,
    IReadOnlyList<RegistryRollbackItemResult> Items);
