/*
 * Deletes a registry root that was backed up earlier, scoped to a task id and a request.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRegistryDeleteService
{
    Task<RegistryDeleteResult> DeleteBackedUpRootAsync(
        string taskId,
        RegistryDeleteRequest request,
        CancellationToken cancellationToken);
}
