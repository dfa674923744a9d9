/*
 * Enumerates installed Windows services on a thread-pool task and keeps those the rule provider
 * classifies as related. Each service's image path and logon account are read straight from its
 * registry key. Each service is handled in its own try block, so a service that cannot be read
 * adds a message and is skipped while the scan continues. Any message makes the result partial,
 * results are sorted by display name in the current culture ignoring case, and no service is
 * started, stopped or changed.
 */
using System.ComponentModel;
using System.Security;
using System.ServiceProcess;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Runtime;

/// <summary>只读列出与服务规则匹配的 Windows 服务；不启动、停止或修改服务。</summary>
public sealed class SolidWorksServiceScanner : IServiceScanner
{
    private const string ServicesPath = @"SYSTEM\CurrentControlSet\Services";
    private readonly IRuleProvider _rules;
    private readonly ILogger<SolidWorksServiceScanner> _logger;

    public SolidWorksServiceScanner(IRuleProvider rules, ILogger<SolidWorksServiceScanner> logger)
    {
        _rules = rules;
        _logger = logger;
    }

    public Task<ModuleResult<IReadOnlyList<ServiceItem>>> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var items = new List<ServiceItem>();
            var messages = new List<string>();
            foreach (var service in ServiceController.GetServices())
            {
                // Each ServiceController is disposed after use, and cancellation is checked once
                // per service.
                using (service)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // A missing key yields a null path and account, and classification
                        // continues with an empty path. An exception while reading skips the
                        // service instead.
                        var (path, account) = ReadServiceKey(service.ServiceName);
                        var decision = _rules.ClassifyService(service.ServiceName, service.DisplayName, path ?? string.Empty);
                        if (!decision.IsSolidWorksRelated)
                        {
                            continue;
                        }

                        // Reading Status and StartType queries the service, and any failure there
                        // falls into the same catch.
                        items.Add(new ServiceItem
                        {
                            ServiceName = service.ServiceName,
                            DisplayName = service.DisplayName,
                            Status = service.Status.ToString(),
                            StartType = service.StartType.ToString(),
                            ExecutablePath = path,
                            ServiceAccount = account,
                            DetectedProduct = decision.Product,
                            DetectedVersion = decision.Version,
                            IsSolidWorksRelated = true,
                            IsShared = decision.IsShared,
                            MayBlockInstall = decision.MayBlockInstall,
                            RiskLevel = decision.RiskLevel,
                            Evidence = [.. decision.Evidence]
                        });
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or SecurityException or UnauthorizedAccessException or IOException)
                    {
                        messages.Add($"无法读取服务 {service.ServiceName}：{ex.Message}");
                    }
                }
            }

            _logger.LogInformation("Found {Count} SOLIDWORKS-related services", items.Count);
            var sorted = items.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
            return messages.Count == 0
                ? ModuleResult<IReadOnlyList<ServiceItem>>.Success(sorted)
                : ModuleResult<IReadOnlyList<ServiceItem>>.Partial(sorted, messages);
        }, cancellationToken);
    }

    private static (string? Path, string? Account) ReadServiceKey(string serviceName)
    {
        // The 64-bit view is opened explicitly, whatever the bitness of the current process.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(ServicesPath + "\\" + serviceName, writable: false);
        // ImagePath is read unexpanded, so variables such as %SystemRoot% remain in the returned
        // path. ObjectName supplies the account.
        return (key?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString(),
            key?.GetValue("ObjectName")?.ToString());
    }
}
