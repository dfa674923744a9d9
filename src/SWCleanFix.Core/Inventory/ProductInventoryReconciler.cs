/*
 * Relabels Installation Manager entries from the uninstall registry, in place, as medium-risk
 * protected residuals needing review. This applies only when a complete Windows Installer
 * inventory shows no installed core SOLIDWORKS MSI of the same version. Objects in the passed list
 * are mutated; none are added or removed.
 */
namespace SWCleanFix.Core.Inventory;

using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

/// <summary>
/// 用完整的 Windows Installer 资产视图校正传统卸载注册表视图中的 Installation Manager 残留入口。
/// 它不改变任何已被 Windows Installer 证实的 SOLIDWORKS 产品。
/// </summary>
public static class ProductInventoryReconciler
{
    public static void ReconcileInstallationManagerEntries(
        IList<InstalledProduct> uninstallProducts,
        IReadOnlyCollection<InstalledProduct> msiProducts,
        bool isMsiInventoryComplete)
    {
        ArgumentNullException.ThrowIfNull(uninstallProducts);
        ArgumentNullException.ThrowIfNull(msiProducts);
        // With an incomplete inventory, a missing core MSI proves nothing, so the list is left
        // unchanged.
        if (!isMsiInventoryComplete)
        {
            return;
        }

        foreach (var product in uninstallProducts.Where(IsInstallationManagerEntry))
        {
            // Entries already marked Broken keep their state and labels.
            if (product.State == ProductState.Broken)
            {
                continue;
            }

            var version = product.DetectedSolidWorksVersion;
            // An entry with no detected version cannot be matched to a core MSI and is skipped.
            if (string.IsNullOrWhiteSpace(version) || HasInstalledCoreMsi(msiProducts, version))
            {
                continue;
            }

            // Display name, state, risk and action are all overwritten, and two evidence lines are
            // appended to the existing evidence.
            product.DisplayName = $"SOLIDWORKS Installation Manager {version}（主程序已卸载）";
            product.State = ProductState.Residual;
            product.DetectedProduct = "SOLIDWORKS Installation Manager";
            product.IsSolidWorksRelated = true;
            product.IsDassaultRelated = true;
            product.IsSharedComponent = false;
            product.IsProtected = true;
            product.RiskLevel = RiskLevel.Medium;
            product.RecommendedAction = RecommendedAction.Review;
            product.Evidence.Add($"同版本 Windows Installer 清单中不存在 SOLIDWORKS {version} 核心 MSI");
            product.Evidence.Add("按 Installation Manager 残留入口报告，不作为已安装主程序或自动清理对象");
        }
    }

    private static bool IsInstallationManagerEntry(InstalledProduct product)
    {
        // Only non-MSI entries without a ProductCode qualify. Both signals are required: the
        // manager name in the Id or key path, and sldIM.exe in the uninstall or modify command.
        if (product.IsWindowsInstaller || !string.IsNullOrWhiteSpace(product.ProductCode))
        {
            return false;
        }

        var idOrPath = ContainsInstallationManager(product.Id) || ContainsInstallationManager(product.RegistryKeyPath);
        var command = ContainsSldIm(product.UninstallString) || ContainsSldIm(product.ModifyPath);
        return idOrPath && command;
    }

    /// <summary>
    /// A core MSI must be installed or advertised, be detected as "SOLIDWORKS" with the same
    /// version, and have a display name of exactly "SOLIDWORKS &lt;version&gt;" optionally followed
    /// by an SP number. Example for version 2022: "SOLIDWORKS 2022 SP5.0" matches, "SOLIDWORKS 2022
    /// Explorer" does not.
    /// </summary>
    private static bool HasInstalledCoreMsi(IEnumerable<InstalledProduct> msiProducts, string version) =>
        msiProducts.Any(product =>
            product.IsWindowsInstaller &&
            product.State is ProductState.Advertised or ProductState.Installed &&
            product.IsSolidWorksRelated &&
            string.Equals(product.DetectedProduct, "SOLIDWORKS", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(product.DetectedSolidWorksVersion, version, StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(
                product.DisplayName.Trim(),
                $@"^SOLIDWORKS\s+{Regex.Escape(version)}(?:\s+SP[\d.]+)?$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

    /// <summary>
    /// A null value yields false rather than throwing.
    /// </summary>
    private static bool ContainsInstallationManager(string? value) =>
        value?.Contains("SolidWorks Installation Manager", StringComparison.OrdinalIgnoreCase) == true;

    private static bool ContainsSldIm(string? value) =>
        value?.Contains("sldIM.exe", StringComparison.OrdinalIgnoreCase) == true;
}
