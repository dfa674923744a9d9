/*
 * Finds running processes that the scanner flags as possibly blocking an install, and tries to
 * close them. FindBlockingAsync takes a fresh scan and sorts the flagged items by name, then by
 * PID. CloseAsync walks a previously obtained list and re-checks each live process against its
 * snapshot before acting. It asks other processes to close their main window and kills them only
 * when force is set, while listed background names are killed directly. Per-process failures are
 * collected as messages instead of thrown, and the result pairs them with a new scan of what still
 * blocks.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Desktop.Services;

public sealed record ProcessCloseResult(IReadOnlyList<ProcessItem> Remaining, IReadOnlyList<string> Errors);

public sealed class UninstallProcessPreparationService
{
    /// <summary>
    /// These names skip the close-window request and are killed straight away; matching is
    /// case-insensitive on the file name without extension.
    /// </summary>
    private static readonly HashSet<string> BackgroundProcesses = new(StringComparer.OrdinalIgnoreCase) { "sldBgDwld", "sldworks_fs", "SWVisualize.Queue.Server", "sldProcMon" };
    private readonly IProcessScanner scanner;
    private readonly ILogger<UninstallProcessPreparationService> logger;

    public UninstallProcessPreparationService(IProcessScanner scanner, ILogger<UninstallProcessPreparationService> logger)
    {
        this.scanner = scanner;
        this.logger = logger;
    }

    public async Task<IReadOnlyList<ProcessItem>> FindBlockingAsync(CancellationToken cancellationToken)
        => (await scanner.ScanAsync(cancellationToken)).Data.Where(item => item.MayBlockInstall).OrderBy(item => item.ProcessName, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.ProcessId).ToArray();

    public async Task<ProcessCloseResult> CloseAsync(IReadOnlyList<ProcessItem> candidates, bool force, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // An ArgumentException here means the PID is no longer running, and the catch
                // below treats that as already closed.
                using var process = Process.GetProcessById(candidate.ProcessId);
                // A PID may have been reused since the scan, so the live process must still match
                // the snapshot's name and, when known, its executable path.
                if (!MatchesSnapshot(process, candidate))
                {
                    errors.Add(candidate.ProcessName + " 的进程身份已经变化，已跳过关闭。");
                    continue;
                }

                var name = Path.GetFileNameWithoutExtension(candidate.ProcessName);
                if (!BackgroundProcesses.Contains(name))
                {
                    process.CloseMainWindow();
                    // A graceful exit within 8 seconds counts as done; without force, a process
                    // that is still running is left alone and reappears in Remaining.
                    if (await WaitForExitAsync(process, TimeSpan.FromSeconds(8), cancellationToken)) continue;
                    if (!force) continue;
                }

                // Reached for background names, or for other processes when force is set and the
                // window request did not work; Kill(true) ends the whole process tree, and a wait
                // that times out is ignored because the final scan reports survivors.
                if (!process.HasExited)
                {
                    process.Kill(true);
                    await WaitForExitAsync(process, TimeSpan.FromSeconds(5), cancellationToken);
                }
            }
            catch (ArgumentException)
            {
                // 进程已退出，按成功退出处理。
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                logger.LogWarning(exception, "Could not close blocking process {ProcessName} ({ProcessId})", candidate.ProcessName, candidate.ProcessId);
                errors.Add($"无法关闭 {candidate.ProcessName}（PID {candidate.ProcessId}）：{exception.Message}");
            }
        }

        // Remaining comes from a new scan, so it shows everything still blocking, including
        // processes that were never candidates; cancellation can still throw here.
        return new ProcessCloseResult(await FindBlockingAsync(cancellationToken), errors);
    }

    public static string Describe(IEnumerable<ProcessItem> processes)
        => string.Join("、", processes.Select(item => $"{Path.GetFileNameWithoutExtension(item.ProcessName)}（PID {item.ProcessId}）"));

    private static bool MatchesSnapshot(Process process, ProcessItem snapshot)
    {
        // Process.ProcessName has no extension, so the snapshot name is stripped before comparing.
        if (process.Id != snapshot.ProcessId || !string.Equals(process.ProcessName, Path.GetFileNameWithoutExtension(snapshot.ProcessName), StringComparison.OrdinalIgnoreCase)) return false;
        // With no recorded path, a matching PID and name are enough.
        if (string.IsNullOrWhiteSpace(snapshot.ExecutablePath)) return true;
        try
        {
            // A null MainModule gives an empty string, and GetFullPath then throws
            // ArgumentException, which the catch turns into false; denied module access ends the
            // same way.
            return string.Equals(Path.GetFullPath(process.MainModule?.FileName ?? string.Empty), Path.GetFullPath(snapshot.ExecutablePath), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (process.HasExited) return true;
        // Linked source, so either the caller's cancellation or the timeout ends the wait.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        // On timeout the filtered catch returns whether the process exited anyway, while caller
        // cancellation propagates as OperationCanceledException.
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return process.HasExited;
        }
    }
}
