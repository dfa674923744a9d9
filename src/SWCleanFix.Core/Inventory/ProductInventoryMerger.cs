/*
 * Combines products read from the uninstall registry and from Windows Installer into one list,
 * grouping entries judged to be the same product. Each group keeps its first-seen product as the
 * representative and accumulates source labels and evidence. These are then de-duplicated
 * case-insensitively and the groups are sorted by display name. Registry entries are processed
 * before MSI entries, so on a match the registry entry stays the representative.
 */
namespace SWCleanFix.Core.Inventory;

using SWCleanFix.Core.Models;

/// <summary>
/// 产品列表的一项来源为 Windows Installer、
/// 一项为传统 Uninstall 注册表的同一产品可能因同时扫描两个库而重复显示。
///
/// 本类只做来源并集与安全去重，不参与任何扫描纳入/排除判定
/// （规则库 IRuleProvider 仍是唯一判定者）。
/// </summary>
public sealed record MergedProductInventoryItem(
    InstalledProduct Product,
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> Evidence);

/// <summary>已安装产品列表的安全去重合并器。</summary>
public static class ProductInventoryMerger
{
    /// <param name="uninstallProducts">传统卸载注册表读取到的产品。</param>
    /// <param name="msiProducts">Windows Installer 读取到、且已通过分类器的产品。</param>
    public static IReadOnlyList<MergedProductInventoryItem> Merge(
        IEnumerable<InstalledProduct> uninstallProducts,
        IEnumerable<InstalledProduct> msiProducts)
    {
        var groups = new List<Group>();
        // Each product joins the first group whose representative matches; it is compared only
        // against representatives, not against every group member. The search is linear over the
        // groups.
        foreach (var (product, source) in uninstallProducts.Select(product => (product, "Uninstall 注册表"))
                     .Concat(msiProducts.Select(product => (product, "Windows Installer"))))
        {
            var group = groups.FirstOrDefault(candidate => SameProduct(candidate.Representative, product));
            if (group is null)
            {
                group = new Group(product);
                groups.Add(group);
            }

            // Repeated source labels are allowed here and removed when the result is built.
            group.Sources.Add(source);
            group.Evidence.AddRange(product.Evidence);
        }

        return groups
            .Select(group => new MergedProductInventoryItem(
                group.Representative,
                group.Sources.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                group.Evidence.Distinct(StringComparer.OrdinalIgnoreCase).ToArray()))
            .OrderBy(item => item.Product.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// 只有两类稳定强证据可以认为同一产品：
    /// MSI ProductCode 一致；或者显示名、版本和发布者全部一致。
    /// 发现时间等易变字段差异不可阻止本就相同的产品去重。
    /// </summary>
    private static bool SameProduct(InstalledProduct left, InstalledProduct right)
    {
        // Both codes must be non-blank. Outer braces and whitespace are stripped, so "{ABC}" and
        // "abc" match. Differing codes do not end the check: the name, version and publisher
        // comparison below can still join them.
        if (!string.IsNullOrWhiteSpace(left.ProductCode) && !string.IsNullOrWhiteSpace(right.ProductCode) &&
            string.Equals(
                NormalizeCode(left.ProductCode!),
                NormalizeCode(right.ProductCode!),
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A null version or publisher on both sides compares as equal.
        return string.Equals(left.DisplayName.Trim(), right.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.DisplayVersion?.Trim(), right.DisplayVersion?.Trim(), StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.Publisher?.Trim(), right.Publisher?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only leading and trailing braces are removed; inner characters are untouched.
    /// </summary>
    private static string NormalizeCode(string value) => value.Trim().Trim('{', '}');

    private sealed class Group
    {
        public Group(InstalledProduct representative)
        {
            Representative = representative;
            Sources = new List<string>();
            Evidence = new List<string>();
        }

        public InstalledProduct Representative { get; }
        public List<string> Sources { get; }
        public List<string> Evidence { get; }
    }
}
