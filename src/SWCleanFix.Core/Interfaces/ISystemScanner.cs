/*
 * Takes a system snapshot asynchronously and returns it wrapped in a ModuleResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface ISystemScanner
{
    Task<ModuleResult<SystemSnapshot>> ScanAsync(CancellationToken cancellationToken);
}
