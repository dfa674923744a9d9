/*
 * Scans the uninstall registry and Windows Installer inventories, merges them into one product
 * list, and watches that list while an official uninstall runs. WaitForOfficialUninstallAsync
 * rescans every three seconds until the target product is gone, a four-hour deadline passes, or
 * the sldIM and msiexec processes stay absent for three polls after a 30-second grace period. Each
 * poll first checks that products the plan must keep are still present. After each rescan it
 * checks that both inventories were readable. Task state is saved as indented JSON through a
 * temporary file that then replaces the report file.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Inventory;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Uninstall;

namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>受门禁保护的真实卸载执行器；不授予 UI 直接执行官方命令的权力。</summary>
public sealed partial class UninstallExecutionOrchestrator : IUninstallExecutionOrchestrator
{
    /// <summary>
    /// Enums are written by name rather than number, so saved task reports stay readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly IUninstallExecutionGate gate;
    private readonly IUninstallExecutionCommandPolicy commandPolicy;
    private readonly ICommandRunner commandRunner;
    /// <summary>
    /// The registry and Windows Installer scanners are the two sources that ScanProductsAsync
    /// merges on every scan.
    /// </summary>
    private readonly IInstalledProductScanner registryScanner;
    private readonly IWindowsInstallerInventoryService msiScanner;
    private readonly ISystemScanner systemScanner;
    private readonly IProcessScanner processScanner;
    /// <summary>
    /// Only the deadlines in WaitForOfficialUninstallAsync read this clock; CreateEvidenceDirectory
    /// and the process checks use the system directly.
    /// </summary>
    private readonly TimeProvider timeProvider;

    public UninstallExecutionOrchestrator(
        IUninstallExecutionGate gate,
        IUninstallExecutionCommandPolicy commandPolicy,
        ICommandRunner commandRunner,
        IInstalledProductScanner registryScanner,
        IWindowsInstallerInventoryService msiScanner,
        ISystemScanner systemScanner,
        IProcessScanner processScanner,
        TimeProvider timeProvider)
    {
        this.gate = gate;
        this.commandPolicy = commandPolicy;
        this.commandRunner = commandRunner;
        this.registryScanner = registryScanner;
        this.msiScanner = msiScanner;
        this.systemScanner = systemScanner;
        this.processScanner = processScanner;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// The two scans run one after the other. The raw module results are returned alongside the
    /// merged products so callers can check each source's Status.
    /// </summary>
    private async Task<(ModuleResult<IReadOnlyList<InstalledProduct>> registry, ModuleResult<IReadOnlyList<InstalledProduct>> msi, InstalledProduct[] products)> ScanProductsAsync(CancellationToken cancellationToken)
    {
        var registry = await registryScanner.ScanAsync(cancellationToken);
        var msi = await msiScanner.ScanAsync(cancellationToken);
        var inventory = ProductInventoryMerger.Merge(registry.Data, msi.Data);
        return (registry, msi, inventory.Select(item => item.Product).ToArray());
    }

    private async Task<(ModuleResult<IReadOnlyList<InstalledProduct>> registry, ModuleResult<IReadOnlyList<InstalledProduct>> msi, InstalledProduct[] products)> WaitForOfficialUninstallAsync(
        UninstallExecutionStep step,
        UninstallPlan plan,
        (ModuleResult<IReadOnlyList<InstalledProduct>> registry, ModuleResult<IReadOnlyList<InstalledProduct>> msi, InstalledProduct[] products) current,
        CancellationToken cancellationToken)
    {
        // For example, a wait started at 10:00:00 UTC gets a hard deadline of 14:00:00 and a grace
        // deadline of 10:00:30.
        var deadline = timeProvider.GetUtcNow().AddHours(4);
        var graceDeadline = timeProvider.GetUtcNow().AddSeconds(30);
        var inactivePolls = 0;
        // The first pass tests the caller's snapshot; later passes test the snapshot rescanned at
        // the bottom of the loop.
        while (timeProvider.GetUtcNow() < deadline && IsProductPresent(step, current.products))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This runs before every delay, so losing a product the plan must keep stops the wait
            // with InvalidDataException.
            EnsurePreservedProductsRemain(plan, current.products);
            // Inactivity only counts after the grace period. A poll that sees sldIM or msiexec, or
            // falls inside the grace period, resets the counter. The third inactive poll in a row
            // breaks out before waiting again.
            if (timeProvider.GetUtcNow() >= graceDeadline && !IsOfficialUninstallProcessActive())
            {
                if (++inactivePolls >= 3)
                {
                    break; // msiexec 启动进程被官方机制退让后，不把已退出当成卸载成功。
                }
            }
            else
            {
                inactivePolls = 0;
            }
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
            current = await ScanProductsAsync(cancellationToken);
            // Each fresh snapshot must come from fully readable sources before the next presence
            // check relies on it.
            EnsureReadable(current.registry.Status, current.msi.Status);
        }

        // A break caused by inactivity skips this throw even if the product remains. That state
        // appears only in the scan returned below.
        if (timeProvider.GetUtcNow() >= deadline && IsProductPresent(step, current.products))
        {
            throw new InvalidOperationException("等待官方安装管理器完成已超过 4 小时。后续步骤未启动。");
        }
        return await ScanProductsAsync(cancellationToken);
    }

    /// <summary>
    /// AlreadyAbsent also counts as done, so a product that was missing before its step is not
    /// treated as pending.
    /// </summary>
    private static bool IsComplete(UninstallExecutionStep item) =>
        item.Status is UninstallExecutionStepStatus.Succeeded or UninstallExecutionStepStatus.AlreadyAbsent;

    /// <summary>
    /// Only Installed or Broken products count as present. A match uses the product code after
    /// normalisation (both codes non-blank), the Id, or the display name together with the detected
    /// version. For example, "{ABC}" matches " abc ".
    /// </summary>
    private static bool IsProductPresent(UninstallExecutionStep step, IEnumerable<InstalledProduct> products) => products
        .Where(product => product.State is ProductState.Installed or ProductState.Broken)
        .Any(product => (!string.IsNullOrWhiteSpace(step.ProductCode) &&
                         !string.IsNullOrWhiteSpace(product.ProductCode) &&
                         string.Equals(NormalizeProductCode(product.ProductCode), NormalizeProductCode(step.ProductCode), StringComparison.OrdinalIgnoreCase)) ||
                        string.Equals(product.Id, step.ProductId, StringComparison.OrdinalIgnoreCase) ||
                        (string.Equals(product.DisplayName, step.DisplayName, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(product.DetectedSolidWorksVersion, step.DetectedVersion, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A kept product may have any state except Absent. Matching here uses the product code or the
    /// Id only, not the display name.
    /// </summary>
    private static void EnsurePreservedProductsRemain(UninstallPlan plan, InstalledProduct[] products)
    {
        var missing = plan.Items
            .Where(item => UninstallPreservationPolicy.MustRemainInstalled(plan, item))
            .Where(item => !products.Any(product =>
                product.State != ProductState.Absent &&
                ((!string.IsNullOrWhiteSpace(item.ProductCode) &&
                  !string.IsNullOrWhiteSpace(product.ProductCode) &&
                  string.Equals(NormalizeProductCode(product.ProductCode), NormalizeProductCode(item.ProductCode), StringComparison.OrdinalIgnoreCase)) ||
                 string.Equals(product.Id, item.ProductId, StringComparison.OrdinalIgnoreCase))))
            .ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidDataException($"受保护产品清单发生变化：{string.Join("、", missing.Select(item => item.DisplayName))}。后续步骤已停止。");
        }
    }

    /// <summary>
    /// Any status other than Failed or Cancelled is accepted for either source.
    /// </summary>
    private static void EnsureReadable(ModuleExecutionStatus registry, ModuleExecutionStatus msi)
    {
        if (registry is ModuleExecutionStatus.Failed or ModuleExecutionStatus.Cancelled ||
            msi is ModuleExecutionStatus.Failed or ModuleExecutionStatus.Cancelled)
        {
            throw new InvalidDataException("无法完整读取卸载注册表或 Windows Installer 清单。");
        }
    }

    /// <summary>
    /// Only the file name is compared, case-insensitively, so any directory holding sldIM.exe
    /// qualifies. A null path gives no match.
    /// </summary>
    private static bool IsOfficialInstallationManagerStep(UninstallExecutionStep step) =>
        string.Equals(Path.GetFileName(step.ExecutablePath), "sldIM.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If a process lookup throws, that name is treated as not running, and the loop moves on to
    /// the next name.
    /// </summary>
    private static bool IsOfficialUninstallProcessActive()
    {
        foreach (var name in new[] { "sldIM", "msiexec" })
        {
            try
            {
                if (Process.GetProcessesByName(name).Length > 0)
                {
                    return true;
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
        return false;
    }

    /// <summary>
    /// Whitespace is trimmed before braces, so " {1234-AB} " becomes "1234-AB".
    /// </summary>
    private static string NormalizeProductCode(string value) => value.Trim().Trim('{', '}');

    /// <summary>
    /// The folder name combines local time with 16 hex characters from a new GUID. The path is only
    /// built here and is not created.
    /// </summary>
    private static string CreateEvidenceDirectory()
    {
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var shortId = Guid.NewGuid().ToString("N")[..16];
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SWCleanFix",
            "Reports",
            "UninstallExecutions",
            $"UNINSTALL-{timestamp}-{shortId}");
    }

    /// <summary>
    /// Records the failure on the task without launching any step; saving the task is left to the
    /// caller.
    /// </summary>
    private static void FailWithoutStarting(UninstallExecutionTask task, string reason, DateTimeOffset now)
    {
        task.Status = UninstallExecutionTaskStatus.Failed;
        task.StopReason = reason;
        task.UpdatedAt = now;
    }

    /// <summary>
    /// Text longer than 4096 characters is cut to that length; null becomes empty.
    /// </summary>
    private static string Limit(string? value) => string.IsNullOrEmpty(value) ? string.Empty : value.Length <= 4096 ? value : value[..4096];

    private static Task PersistTaskAsync(string path, UninstallExecutionTask task, CancellationToken cancellationToken) =>
        WriteJsonAtomicAsync(path, task, cancellationToken);

    /// <summary>
    /// Passes no cancellation token, so the final state can still be written after the run was
    /// cancelled.
    /// </summary>
    private static Task PersistTaskWithoutCancellationAsync(string path, UninstallExecutionTask task) =>
        WriteJsonAtomicAsync(path, task, CancellationToken.None);

    /// <summary>
    /// The JSON is written as UTF-8 without a byte-order mark, to path plus ".tmp", then moved over
    /// the target with overwrite. Readers therefore never see a half-written report. If the write
    /// is cancelled, the .tmp file may be left behind.
    /// </summary>
    private static async Task WriteJsonAtomicAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value, JsonOptions), new UTF8Encoding(false), cancellationToken);
        File.Move(temporary, path, overwrite: true);
    }
}
