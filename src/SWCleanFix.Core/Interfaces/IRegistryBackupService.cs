/*
 * Backs up the registry content described by a request, under the given task id.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRegistryBackupService
{
    Task<RegistryBackupResult> BackupAsync(
        string taskId,
        RegistryBackupRequest request,
        CancellationToken cancellationToken);
}
