/*
 * Tries to create a system restore point for a task id and request, reporting the outcome as a
 * SystemRestorePointResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface ISystemRestorePointService
{
    Task<SystemRestorePointResult> TryCreateAsync(
        string taskId,
        SystemRestorePointRequest request,
        CancellationToken cancellationToken);
}
