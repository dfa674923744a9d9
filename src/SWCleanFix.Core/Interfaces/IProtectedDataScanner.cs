/*
 * Finds protected data from the file and registry scan results, so both scans must finish before
 * this one runs.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IProtectedDataScanner
{
    Task<ModuleResult<IReadOnlyList<ProtectedDataItem>>> ScanAsync(
        IReadOnlyCollection<FileSystemItem> fileItems,
        IReadOnlyCollection<RegistryItem> registryItems,
        CancellationToken cancellationToken);
}
