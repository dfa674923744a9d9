/*
 * Runs a fixed sequence of read-only scanner modules and collects their outputs into one
 * ScanResult. Each module goes through ExecuteAsync, which reports a fixed progress percentage,
 * logs the outcome and turns any failure other than cancellation into empty data with an error
 * status, so later modules still run. Order matters: installed and MSI products are reconciled
 * before the file scan reads both lists, and the protected-data scan reads the file and registry
 * results. Analysis runs last, over the filled result.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Inventory;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Scan;

/// <summary>
/// Coordinates read-only modules and returns a structured snapshot without mutating the target state.
/// </summary>
public sealed class ScanCoordinator : IScanCoordinator
{
    private readonly ISystemScanner _systemScanner;
    private readonly IInstalledProductScanner _installedProductScanner;
    private readonly IWindowsInstallerInventoryService _windowsInstallerScanner;
    private readonly IFileSystemScanner _fileSystemScanner;
    private readonly IRegistryScanner _registryScanner;
    private readonly IProcessScanner _processScanner;
    private readonly IServiceScanner _serviceScanner;
    private readonly IProtectedDataScanner _protectedDataScanner;
    private readonly IAnalysisService _analysisService;
    private readonly ILogger<ScanCoordinator> _logger;

    public ScanCoordinator(
        ISystemScanner systemScanner,
        IInstalledProductScanner installedProductScanner,
        IWindowsInstallerInventoryService windowsInstallerScanner,
        IFileSystemScanner fileSystemScanner,
        IRegistryScanner registryScanner,
        IProcessScanner processScanner,
        IServiceScanner serviceScanner,
        IProtectedDataScanner protectedDataScanner,
        IAnalysisService analysisService,
        ILogger<ScanCoordinator> logger)
    {
        _systemScanner = systemScanner;
        _installedProductScanner = installedProductScanner;
        _windowsInstallerScanner = windowsInstallerScanner;
        _fileSystemScanner = fileSystemScanner;
        _registryScanner = registryScanner;
        _processScanner = processScanner;
        _serviceScanner = serviceScanner;
        _protectedDataScanner = protectedDataScanner;
        _analysisService = analysisService;
        _logger = logger;
    }

    /// <summary>
    /// Modules run one after another, not in parallel. Cancellation before or inside any module
    /// aborts the whole scan with OperationCanceledException, while other errors only mark that
    /// module's summary.
    /// </summary>
    public async Task<ScanResult> ScanAsync(IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        var result = new ScanResult
        {
            ScanId = $"{started:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..4].ToUpperInvariant()}",
            StartedAt = started,
            ApplicationVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.1.0"
        };

        _logger.LogInformation("Starting read-only scan {ScanId}", result.ScanId);

        var systemModule = await ExecuteAsync("系统环境", 5, _systemScanner.ScanAsync, progress, cancellationToken);
        result.System = systemModule.Data;
        // The system module yields a single snapshot, so its summary count is fixed at 1 whether
        // it succeeded or not.
        AddSummary(result, "系统环境", systemModule, 1);

        var productsModule = await ExecuteAsync("已安装产品", 15, _installedProductScanner.ScanAsync, progress, cancellationToken);
        result.Products = productsModule.Data.ToList();
        AddSummary(result, "已安装产品", productsModule, result.Products.Count);

        var msiModule = await ExecuteAsync("Windows Installer", 28, _windowsInstallerScanner.ScanAsync, progress, cancellationToken);
        result.MsiProducts = msiModule.Data.ToList();
        AddSummary(result, "Windows Installer", msiModule, result.MsiProducts.Count);
        // Runs before the file scan so that allProducts sees the reconciled product list; the last
        // argument tells the reconciler whether the MSI module's status was Success.
        ProductInventoryReconciler.ReconcileInstallationManagerEntries(result.Products, result.MsiProducts, msiModule.Status == ModuleExecutionStatus.Success);

        // Both product lists are captured once into an array, so the lambda below hands that same
        // set to the file scanner.
        var allProducts = result.Products.Concat(result.MsiProducts).ToArray();
        var fileModule = await ExecuteAsync("程序目录", 42, token => _fileSystemScanner.ScanAsync(allProducts, token), progress, cancellationToken);
        result.FileSystemItems = fileModule.Data.ToList();
        AddSummary(result, "程序目录", fileModule, result.FileSystemItems.Count);

        var registryModule = await ExecuteAsync("注册表", 56, _registryScanner.ScanAsync, progress, cancellationToken);
        result.RegistryItems = registryModule.Data.ToList();
        AddSummary(result, "注册表", registryModule, result.RegistryItems.Count);

        var processModule = await ExecuteAsync("后台进程", 68, _processScanner.ScanAsync, progress, cancellationToken);
        result.Processes = processModule.Data.ToList();
        AddSummary(result, "后台进程", processModule, result.Processes.Count);

        var serviceModule = await ExecuteAsync("系统服务", 78, _serviceScanner.ScanAsync, progress, cancellationToken);
        result.Services = serviceModule.Data.ToList();
        AddSummary(result, "系统服务", serviceModule, result.Services.Count);

        // Reads FileSystemItems and RegistryItems from the result, so this module must stay after
        // the file and registry modules.
        var protectedModule = await ExecuteAsync(
            "Toolbox 与用户数据",
            88,
            token => _protectedDataScanner.ScanAsync(result.FileSystemItems, result.RegistryItems, token),
            progress,
            cancellationToken);
        result.ProtectedData = protectedModule.Data.ToList();
        AddSummary(result, "Toolbox 与用户数据", protectedModule, result.ProtectedData.Count);

        progress?.Report(new ScanProgress(94, "扫描分析", "正在生成风险和安装状态结论"));
        // Analysis sees every module's output, including the empty data of failed modules and all
        // summaries in Modules.
        _analysisService.Analyze(result);
        result.CompletedAt = DateTimeOffset.Now;
        progress?.Report(new ScanProgress(100, "完成", "只读扫描已完成"));
        _logger.LogInformation("Completed read-only scan {ScanId} with readiness {Readiness} and {IssueCount} issues",
            result.ScanId, result.Readiness, result.Issues.Count);
        return result;
    }

    /// <summary>
    /// Wraps one module call: it checks cancellation, reports progressValue with the module label,
    /// awaits the action and logs its status. Exceptions are mapped so that a failing module yields
    /// empty data instead of ending the scan.
    /// </summary>
    private async Task<ModuleResult<T>> ExecuteAsync<T>(
        string module,
        int progressValue,
        Func<CancellationToken, Task<ModuleResult<T>>> action,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new ScanProgress(progressValue, module, $"正在检查：{module}"));
        try
        {
            var result = await action(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Scan module {Module} completed with {Status}", module, result.Status);
            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Scan module {Module} was cancelled", module);
            throw;
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Access denied in scan module {Module}", module);
            return ModuleResult<T>.Failure(CreateEmpty<T>(), ModuleExecutionStatus.AccessDenied, ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Scan module {Module} failed", module);
            // The message is prefixed with the exception type name, for example "IOException: "
            // followed by the text, so failures can be told apart in the summary.
            return ModuleResult<T>.Failure(CreateEmpty<T>(), ModuleExecutionStatus.Failed, ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Builds placeholder data for a failed module so callers can read Data without null checks: a
    /// new SystemSnapshot, or an empty List&lt;X&gt; when T is IReadOnlyList&lt;X&gt;.
    /// </summary>
    private static T CreateEmpty<T>()
    {
        var type = typeof(T);
        if (type == typeof(SystemSnapshot))
        {
            return (T)(object)new SystemSnapshot();
        }

        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
        {
            var item = type.GetGenericArguments()[0];
            return (T)Activator.CreateInstance(typeof(List<>).MakeGenericType(item))!;
        }

        // Any other T gets its default value, which is null for reference types.
        return default!;
    }

    /// <summary>
    /// Records one summary per module, in call order. The count comes from the caller, and the
    /// messages are copied into a new list.
    /// </summary>
    private static void AddSummary<T>(ScanResult result, string name, ModuleResult<T> module, int count)
        => result.Modules.Add(new ScanModuleSummary { ModuleName = name, Status = module.Status, ItemCount = count, Messages = module.Messages.ToList() });
}
