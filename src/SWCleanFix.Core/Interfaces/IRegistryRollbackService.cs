/*
 * Rolls back registry changes for a task, identified only by its task id.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRegistryRollbackService
{
    Task<RegistryRollbackResult> RollbackAsync(
        string taskId,
        CancellationToken cancellationToken);
}
