/*
 * Scans the Windows Installer registration under HKLM for products the rule provider classifies as
 * related, producing one InstalledProduct per match. ScanAsync walks every SID under UserData and
 * every product key beneath it on a thread-pool thread. Read filters by the rules, converts the
 * packed key name to a ProductCode, decides the install context, and marks the product Broken when
 * its cached package or absolute install folder is missing. Access failures are collected as
 * messages and returned together with whatever was read, instead of ending the scan.
 */
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Inventory;

/// <summary>
/// 只读读取 Windows Installer 产品登记（Installer\UserData），得到 ProductCode、LocalPackage、
/// 安装上下文和用户 SID，供 ProductInventoryMerger 与卸载注册表条目合并。
/// </summary>
public sealed class WindowsInstallerInventoryService : IWindowsInstallerInventoryService
{
    private const string InstallerPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer";
    /// <summary>
    /// The LocalSystem SID, under which per-machine installs are registered; any other SID is
    /// treated as a per-user install.
    /// </summary>
    private const string MachineSid = "S-1-5-18";
    private readonly IRuleProvider _rules;
    private readonly ILogger<WindowsInstallerInventoryService> _logger;

    public WindowsInstallerInventoryService(IRuleProvider rules, ILogger<WindowsInstallerInventoryService> logger)
    {
        _rules = rules;
        _logger = logger;
    }

    public Task<ModuleResult<IReadOnlyList<InstalledProduct>>> ScanAsync(CancellationToken cancellationToken)
    {
        // Registry access is synchronous, so it runs on the thread pool. Cancellation is checked
        // per SID and per product and escapes as OperationCanceledException, which the filters
        // below do not catch.
        return Task.Run(() =>
        {
            var results = new List<InstalledProduct>();
            var errors = new List<string>();
            try
            {
                // The 64-bit view is requested explicitly so a 32-bit process still reads the
                // native hive.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var userData = baseKey.OpenSubKey(InstallerPath + @"\UserData", writable: false);
                // A missing UserData key yields no SIDs and a successful empty result.
                foreach (var sid in userData?.GetSubKeyNames() ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using var products = userData!.OpenSubKey(sid + @"\Products", writable: false);
                    foreach (var packedCode in products?.GetSubKeyNames() ?? [])
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Per-product try: one unreadable product adds an error and the scan moves
                        // on. The outer catch covers failures opening or listing the SID keys,
                        // after which the products already read are still returned as Partial.
                        try
                        {
                            using var properties = products!.OpenSubKey(packedCode + @"\InstallProperties", writable: false);
                            var product = properties is null ? null : Read(baseKey, sid, packedCode, properties);
                            if (product is not null) results.Add(product);
                        }
                        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
                        {
                            errors.Add($"无法读取 Windows Installer 产品 {sid}\\{packedCode}：{ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                errors.Add($"无法读取 HKLM\\{InstallerPath}\\UserData：{ex.Message}");
            }

            _logger.LogInformation("Found {Count} SOLIDWORKS or Dassault Windows Installer products", results.Count);
            // Sorted by display name, case-insensitively in the current culture, so output order
            // does not follow registry enumeration order.
            var sorted = results.OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();
            return errors.Count == 0
                ? ModuleResult<IReadOnlyList<InstalledProduct>>.Success(sorted)
                : ModuleResult<IReadOnlyList<InstalledProduct>>.Partial(sorted, errors);
        }, cancellationToken);
    }

    private InstalledProduct? Read(RegistryKey baseKey, string sid, string packedCode, RegistryKey properties)
    {
        var displayName = properties.GetValue("DisplayName")?.ToString();
        // Entries without a display name are skipped silently, not reported as errors.
        if (string.IsNullOrWhiteSpace(displayName)) return null;
        var displayVersion = properties.GetValue("DisplayVersion")?.ToString();
        var publisher = properties.GetValue("Publisher")?.ToString();
        var decision = _rules.ClassifyProduct(displayName, publisher, displayVersion);
        // Only products flagged related by at least one of the two rule checks are kept.
        if (!decision.IsSolidWorksRelated && !decision.IsDassaultRelated) return null;

        var productCode = UnpackProductCode(packedCode);
        var isMachine = string.Equals(sid, MachineSid, StringComparison.OrdinalIgnoreCase);
        // Opened only for per-user SIDs. Whether the key exists decides UserManaged versus
        // UserUnmanaged below, and a null key is fine with using.
        using var managed = isMachine ? null : baseKey.OpenSubKey($@"{InstallerPath}\Managed\{sid}\Installer\Products\{packedCode}", writable: false);
        var localPackage = properties.GetValue("LocalPackage")?.ToString();
        var installLocation = properties.GetValue("InstallLocation")?.ToString();
        var evidence = decision.Evidence
            .Append($"Windows Installer 来源：HKLM\\{InstallerPath}\\UserData\\{sid}\\Products\\{packedCode}")
            .Append("ProductCode：" + productCode)
            .ToList();
        // Starts as Installed; either check below can mark it Broken, and each adds its own
        // evidence line. A blank or relative InstallLocation is not checked.
        var state = ProductState.Installed;
        if (string.IsNullOrWhiteSpace(localPackage) || !File.Exists(localPackage))
        {
            state = ProductState.Broken;
            evidence.Add($"Windows Installer 缓存包（LocalPackage）不存在：{localPackage}");
        }
        if (!string.IsNullOrWhiteSpace(installLocation) && Path.IsPathFullyQualified(installLocation) && !Directory.Exists(installLocation))
        {
            state = ProductState.Broken;
            evidence.Add($"InstallLocation 路径不存在：{installLocation}");
        }

        // When the key name could not be unpacked, the raw name ends up in both Id and
        // ProductCode.
        return new InstalledProduct
        {
            Id = "MSI-" + productCode,
            DisplayName = displayName,
            DisplayVersion = displayVersion,
            Publisher = publisher,
            ProductCode = productCode,
            InstallLocation = installLocation,
            InstallSource = properties.GetValue("InstallSource")?.ToString(),
            InstallDate = properties.GetValue("InstallDate")?.ToString(),
            UninstallString = properties.GetValue("UninstallString")?.ToString(),
            ModifyPath = properties.GetValue("ModifyPath")?.ToString(),
            IsWindowsInstaller = true,
            LocalPackage = localPackage,
            RegistryKeyPath = $@"{InstallerPath}\UserData\{sid}\Products\{packedCode}",
            RegistryHive = "HKLM",
            RegistryView = RegistryView.Registry64.ToString(),
            InstallContext = isMachine ? ProductInstallContext.Machine : managed is null ? ProductInstallContext.UserUnmanaged : ProductInstallContext.UserManaged,
            UserSid = isMachine ? null : sid,
            State = state,
            DetectedSolidWorksVersion = decision.Version,
            DetectedProduct = decision.Product,
            IsSolidWorksRelated = decision.IsSolidWorksRelated,
            IsDassaultRelated = decision.IsDassaultRelated,
            IsSharedComponent = decision.IsShared,
            IsProtected = decision.IsProtected,
            RiskLevel = decision.RiskLevel,
            RecommendedAction = decision.RecommendedAction,
            Evidence = evidence
        };
    }

    /// <summary>Windows Installer 把 ProductCode 的各段反转后存为 32 位十六进制键名。</summary>
    private static string UnpackProductCode(string packed)
    {
        // Anything other than exactly 32 hex digits is returned unchanged.
        if (packed.Length != 32 || !packed.All(Uri.IsHexDigit)) return packed;
        static string Reverse(string value) => new(value.Reverse().ToArray());
        static string Swap(string value) => string.Concat(Enumerable.Range(0, value.Length / 2).Select(index => $"{value[index * 2 + 1]}{value[index * 2]}"));
        // Worked example: 0123456789ABCDEF0123456789ABCDEF has its first three groups reversed
        // (76543210, BA98, FEDC) and the rest with each character pair swapped (1032,
        // 547698BADCFE), giving {76543210-BA98-FEDC-1032-547698BADCFE}.
        return "{" + Reverse(packed[..8]) + "-" + Reverse(packed[8..12]) + "-" + Reverse(packed[12..16]) + "-"
            + Swap(packed[16..20]) + "-" + Swap(packed[20..32]) + "}";
    }
}
