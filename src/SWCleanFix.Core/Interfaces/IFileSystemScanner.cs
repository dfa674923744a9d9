/*
 * Scans the file system using the installed products as input, so the product scan must finish
 * first.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IFileSystemScanner
{
    Task<ModuleResult<IReadOnlyList<FileSystemItem>>> ScanAsync(
        IReadOnlyCollection<InstalledProduct> products,
        CancellationToken cancellationToken);
}
