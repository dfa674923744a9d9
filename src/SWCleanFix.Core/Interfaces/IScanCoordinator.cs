/*
 * Runs a whole scan, reporting ScanProgress and returning one ScanResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IScanCoordinator
{
    Task<ScanResult> ScanAsync(IProgress<ScanProgress> progress, CancellationToken cancellationToken);
}
