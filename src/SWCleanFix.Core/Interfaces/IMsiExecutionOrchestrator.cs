/*
 * Runs one MSI execution orchestration request asynchronously and returns its result; the run can
 * be cancelled.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IMsiExecutionOrchestrator
{
    Task<MsiExecutionOrchestrationResult> ExecuteAsync(
        MsiExecutionOrchestrationRequest request,
        CancellationToken cancellationToken);
}
