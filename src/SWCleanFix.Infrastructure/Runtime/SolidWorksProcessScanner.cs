/*
 * Lists running processes that the rule provider classifies as related, working on a thread-pool
 * task and never acting on a process. Each process's name, executable path, start time and file
 * version information feed ClassifyProcess, and unrelated processes are dropped. Related processes
 * whose path could not be read are still listed but add a message, which turns the result into a
 * partial success. Results are ordered by name ignoring case, then by process id.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Runtime;

/// <summary>只读列出与进程规则精确匹配的运行中进程；不结束、不挂起任何进程。</summary>
public sealed class SolidWorksProcessScanner : IProcessScanner
{
    private readonly IRuleProvider _rules;
    private readonly ILogger<SolidWorksProcessScanner> _logger;

    public SolidWorksProcessScanner(IRuleProvider rules, ILogger<SolidWorksProcessScanner> logger)
    {
        _rules = rules;
        _logger = logger;
    }

    public Task<ModuleResult<IReadOnlyList<ProcessItem>>> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var items = new List<ProcessItem>();
            var messages = new List<string>();
            // Every Process object is disposed after inspection, including skipped ones.
            // Cancellation is checked once per process and surfaces as OperationCanceledException.
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = Inspect(process, messages);
                    if (item is not null) items.Add(item);
                }
            }

            _logger.LogInformation("Found {Count} SOLIDWORKS-related running processes", items.Count);
            var sorted = items.OrderBy(item => item.ProcessName, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.ProcessId).ToArray();
            return messages.Count == 0
                ? ModuleResult<IReadOnlyList<ProcessItem>>.Success(sorted)
                : ModuleResult<IReadOnlyList<ProcessItem>>.Partial(sorted, messages);
        }, cancellationToken);
    }

    private ProcessItem? Inspect(Process process, List<string> messages)
    {
        string processName;
        try
        {
            // Process names come without an extension, so "notepad" becomes "notepad.exe" before
            // matching against the rules.
            processName = process.ProcessName + ".exe";
        }
        catch (InvalidOperationException)
        {
            return null; // 进程已经退出。
        }

        string? path = null;
        string? fileVersion = null;
        string? publisher = null;
        DateTimeOffset? startedAt = null;
        // MainModule and StartTime can throw for processes this one may not inspect. Only path is
        // reset in the catch, so a start time read before a later failure is kept.
        try
        {
            path = process.MainModule?.FileName;
            startedAt = process.StartTime;
            if (!string.IsNullOrWhiteSpace(path))
            {
                var version = FileVersionInfo.GetVersionInfo(path);
                fileVersion = version.FileVersion;
                publisher = version.CompanyName;
            }
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException or FileNotFoundException)
        {
            path = null;
        }

        // An unknown path or publisher is passed as an empty string, so classification can still
        // proceed on the name alone.
        var decision = _rules.ClassifyProcess(processName, path ?? string.Empty, publisher ?? string.Empty);
        if (!decision.IsSolidWorksRelated)
        {
            return null;
        }

        // Only related processes produce this message, whether the path read threw or MainModule
        // was null. Unrelated processes with unreadable details are dropped silently.
        if (path is null)
        {
            messages.Add($"无法读取进程 {processName}（PID {process.Id}）的路径或版本信息。");
        }

        // IsSolidWorksRelated is set to true unconditionally because unrelated processes already
        // returned above.
        return new ProcessItem
        {
            ProcessId = process.Id,
            ProcessName = processName,
            ExecutablePath = path,
            FileVersion = fileVersion,
            Publisher = publisher,
            StartedAt = startedAt,
            DetectedProduct = decision.Product,
            DetectedVersion = decision.Version,
            IsSolidWorksRelated = true,
            MayBlockInstall = decision.MayBlockInstall,
            RiskLevel = decision.RiskLevel,
            Evidence = [.. decision.Evidence]
        };
    }
}
