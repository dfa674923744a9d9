/*
 * Starts an executable directly, with no shell and no window, capturing both output streams and
 * waiting up to the request's timeout. On timeout the whole process tree is killed and the result
 * reports exit code -1 with the timed-out flag set. Caller cancellation also kills the tree but
 * rethrows instead of returning a result.
 */
using System.Diagnostics;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

public sealed class SafeCommandRunner : ICommandRunner
{
    public async Task<CommandExecutionResult> RunAsync(
        CommandExecutionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.FileName))
        {
            throw new ArgumentException("命令路径不能为空。", nameof(request));
        }
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = request.FileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        // ArgumentList passes each argument separately, so the runtime quotes it and no shell
        // parsing applies.
        foreach (var argument in request.Arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        if (!process.Start())
        {
            throw new InvalidOperationException("无法启动命令：" + request.FileName);
        }
        // Both streams are drained before waiting. Otherwise a child that fills a pipe buffer
        // would block and never exit.
        var standardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var standardError = process.StandardError.ReadToEndAsync(cancellationToken);
        using var timeout = new CancellationTokenSource(request.Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            timedOut = true;
            TryKill(process);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }
        // ExitCode is not read after a timeout kill, so -1 marks the timed-out case.
        var exitCode = timedOut ? -1 : process.ExitCode;
        var output = await standardOutput.ConfigureAwait(false);
        var error = await standardError.ConfigureAwait(false);
        return new CommandExecutionResult(exitCode, output, error, timedOut);
    }

    /// <summary>
    /// Exceptions from a process that already exited or cannot be killed are swallowed, so the
    /// caller's own result or exception still goes through.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }
}
