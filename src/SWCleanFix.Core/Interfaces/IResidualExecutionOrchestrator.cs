/*
 * Runs a residual execution request, optionally reporting progress through a nullable IProgress,
 * and returns the result.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IResidualExecutionOrchestrator
{
    Task<ResidualExecutionResult> ExecuteAsync(
        ResidualExecutionRequest request,
        IProgress<ResidualExecutionProgress>? progress,
        CancellationToken cancellationToken);
}
