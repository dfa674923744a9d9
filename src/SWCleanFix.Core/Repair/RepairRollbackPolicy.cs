/*
 * Decides whether a repair manifest counts as fully rolled back by checking every rollback-capable
 * operation that changed something.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Repair;

public static class RepairRollbackPolicy
{
    public static bool AllModifiedOperationsRolledBack(RepairTaskManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var modified = manifest.Operations
            .Where(item => item.RollbackSupported && (item.Result == RepairOperationResult.Success
                || string.Equals(item.Metadata.GetValueOrDefault("targetMoved"), bool.TrueString, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // An empty selection returns false, not a vacuous true, and any other rollback status also
        // gives false.
        return modified.Length > 0 && modified.All(item =>
            item.RollbackStatus is RepairRollbackStatus.Succeeded or RepairRollbackStatus.SucceededWithConflictPath);
    }
}
