/*
 * Scans processes and returns the list wrapped in a ModuleResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IProcessScanner
{
    Task<ModuleResult<IReadOnlyList<ProcessItem>>> ScanAsync(CancellationToken cancellationToken);
}
