/*
 * Runs an uninstall request asynchronously and yields an UninstallExecutionResult; progress
 * reporting is optional, since the reporter may be null, and the token allows cancellation.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IUninstallExecutionOrchestrator
{
    Task<UninstallExecutionResult> ExecuteAsync(
        UninstallExecutionRequest request,
        IProgress<UninstallExecutionProgress>? progress,
        CancellationToken cancellationToken);
}
