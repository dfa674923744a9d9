/*
 * Generates report artifacts for a scan result under a preferred root path.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IReportService
{
    Task<ReportArtifacts> GenerateAsync(ScanResult result, string preferredRoot, CancellationToken cancellationToken);
}
