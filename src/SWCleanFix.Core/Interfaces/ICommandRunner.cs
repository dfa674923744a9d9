/*
 * Runs one described command asynchronously and returns its execution result; the run can be
 * cancelled.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface ICommandRunner
{
    Task<CommandExecutionResult> RunAsync(
        CommandExecutionRequest request,
        CancellationToken cancellationToken);
}
