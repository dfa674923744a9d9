/*
 * Quarantine is keyed by task id, and RollbackAsync receives only that id, so the task id is the
 * sole link between the two calls.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IFileQuarantineService
{
    Task<FileQuarantineResult> QuarantineAsync(
        string taskId,
        FileQuarantineRequest request,
        CancellationToken cancellationToken);

    Task<FileRollbackResult> RollbackAsync(string taskId, CancellationToken cancellationToken);
}
