/*
 * Scans services asynchronously, returning the read-only ServiceItem list wrapped in a
 * ModuleResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IServiceScanner
{
    Task<ModuleResult<IReadOnlyList<ServiceItem>>> ScanAsync(CancellationToken cancellationToken);
}
