/*
 * Storage for repair task manifests: save one, load one by id with a nullable result, and list all
 * of them.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRepairTaskStore
{
    Task SaveAsync(RepairTaskManifest manifest, CancellationToken cancellationToken);

    Task<RepairTaskManifest?> LoadAsync(string taskId, CancellationToken cancellationToken);

    Task<IReadOnlyList<RepairTaskManifest>> ListAsync(CancellationToken cancellationToken);
}
