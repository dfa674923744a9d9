/*
 * Scans installed products asynchronously, returning the read-only list wrapped in a ModuleResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IWindowsInstallerInventoryService
{
    Task<ModuleResult<IReadOnlyList<InstalledProduct>>> ScanAsync(
        CancellationToken cancellationToken);
}
