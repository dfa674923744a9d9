/*
 * Scans the registry and returns the items wrapped in a ModuleResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRegistryScanner
{
    Task<ModuleResult<IReadOnlyList<RegistryItem>>> ScanAsync(CancellationToken cancellationToken);
}
