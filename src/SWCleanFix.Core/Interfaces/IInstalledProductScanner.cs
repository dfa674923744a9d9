/*
 * Scans installed products and returns the list wrapped in a ModuleResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IInstalledProductScanner
{
    Task<ModuleResult<IReadOnlyList<InstalledProduct>>> ScanAsync(CancellationToken cancellationToken);
}
