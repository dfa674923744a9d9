/*
 * Turns a list of installed products into an uninstall plan for one chosen SOLIDWORKS version.
 * Build blocks at once when no version is given. Otherwise each SOLIDWORKS- or Dassault-related
 * product becomes an item, and its ownership decides whether the item is included, preserved or
 * sent to manual review. Only included items get a command from the resolver, and that command is
 * trust-checked when a verifier is supplied. A second pass folds the core MSI into a trusted
 * Installation Manager entry of the same version, and any included item whose command is not Valid
 * drops to manual review. The remaining included items are numbered by role order and then by
 * name.
 */
using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

public sealed class UninstallPlanBuilder : IUninstallPlanBuilder
{
    private readonly IUninstallCommandResolver _commandResolver;
    /// <summary>
    /// Optional. When it is null, a command that requires external trust verification keeps that
    /// status, is therefore not Valid, and Build later moves its item to manual review.
    /// </summary>
    private readonly IUninstallCommandTrustVerifier? _trustVerifier;

    public UninstallPlanBuilder(IUninstallCommandResolver commandResolver)
        : this(commandResolver, null)
    {
    }

    public UninstallPlanBuilder(IUninstallCommandResolver commandResolver, IUninstallCommandTrustVerifier? trustVerifier)
    {
        _commandResolver = commandResolver;
        _trustVerifier = trustVerifier;
    }

    public UninstallPlan Build(UninstallPlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Trimming lets " 2024 " match a product detected as "2024" in the ordinal ignore-case
        // comparisons below. A null version stays null and is blocked next.
        var targetVersion = request.TargetVersion?.Trim();
        var plan = new UninstallPlan
        {
            TargetVersion = targetVersion
        };

        // Whitespace-only versions block too, and the returned plan then has no items at all.
        if (string.IsNullOrWhiteSpace(targetVersion))
        {
            plan.Status = UninstallPlanStatus.Blocked;
            plan.BlockingReasons.Add("必须明确选择一个 SOLIDWORKS 目标版本；默认不选择任何版本。");
            return plan;
        }

        // The list is materialized so the same filtered set builds the items and feeds the
        // duplicate-MSI check.
        var relevantProducts = request.Products.Where(IsRelevantProduct).ToArray();
        foreach (var product in relevantProducts)
        {
            plan.Items.Add(BuildItem(product, targetVersion));
        }

        // This must run before the validation sweep. It looks for manager items that are still
        // Include with a Valid command, and it turns matching core MSI items from Include into
        // Preserve so the sweep never touches them.
        PreserveDuplicateCoreMsiWhenOfficialManagerIsTrusted(plan, relevantProducts, targetVersion);

        // Included items whose command is, for example, Missing or still awaiting trust
        // verification are demoted here. They keep their command, but they are never numbered for
        // execution.
        foreach (var item in plan.Items.Where(item => item.Disposition == UninstallPlanDisposition.Include && item.Command.ValidationStatus != UninstallCommandValidationStatus.Valid))
        {
            item.Disposition = UninstallPlanDisposition.ManualReview;
            item.Reason += " 官方卸载命令未通过验证，已自动跳过并保留。";
        }

        var included = plan.Items
            .Where(item => item.Disposition == UninstallPlanDisposition.Include)
            .ToArray();
        // The plan is Blocked whenever nothing is included, even if many products were found and
        // preserved.
        if (included.Length == 0)
        {
            plan.Status = UninstallPlanStatus.Blocked;
            plan.BlockingReasons.Add($"没有找到可安全归属于 SOLIDWORKS {targetVersion} 的官方卸载项。");
        }
        else
        {
            plan.Status = UninstallPlanStatus.Ready;
        }

        // Only included items get sequence numbers 1..n. For example, an add-in (Extension, order
        // 10) gets 1 before "SOLIDWORKS 2024" (MainProduct, order 30) gets 2, and ties are broken
        // by case-insensitive display name.
        var sequence = 1;
        foreach (var item in included
                     .OrderBy(item => RoleOrder(item.Role))
                     .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase))
        {
            item.Sequence = sequence++;
        }

        return plan;
    }

    private UninstallPlanItem BuildItem(InstalledProduct product, string targetVersion)
    {
        var role = DetectRole(product);
        var ownership = DetermineOwnership(product, targetVersion);
        var (disposition, reason) = DetermineDisposition(ownership, product);

        var item = new UninstallPlanItem
        {
            ProductId = product.Id,
            DisplayName = product.DisplayName,
            DisplayVersion = product.DisplayVersion,
            DetectedVersion = product.DetectedSolidWorksVersion,
            ProductCode = product.ProductCode,
            Ownership = ownership,
            Disposition = disposition,
            Role = role,
            Reason = reason
        };

        // Only included items call the resolver. Preserved and review items never reach the
        // resolver or the verifier and get an empty Missing command instead.
        item.Command = disposition == UninstallPlanDisposition.Include
            ? ResolveAndVerify(product)
            : new UninstallCommandCandidate
            {
                Source = UninstallCommandSource.None,
                ValidationStatus = UninstallCommandValidationStatus.Missing,
                Reason = "保留或人工确认条目不生成执行命令。"
            };

        return item;
    }

    /// <summary>
    /// The resolver's candidate is returned unchanged unless a verifier exists and the status is
    /// RequiresExternalTrustVerification. In that case the status, reason and evidence are
    /// overwritten in place from the verifier's result.
    /// </summary>
    private UninstallCommandCandidate ResolveAndVerify(InstalledProduct product)
    {
        var candidate = _commandResolver.Resolve(product);
        if (_trustVerifier is null || candidate.ValidationStatus != UninstallCommandValidationStatus.RequiresExternalTrustVerification)
        {
            return candidate;
        }

        var trust = _trustVerifier.Verify(product, candidate);
        candidate.ValidationStatus = trust.Status;
        candidate.Reason = trust.Reason;
        candidate.TrustEvidence = trust.Evidence.ToList();
        return candidate;
    }

    /// <summary>
    /// The checks run in a fixed priority, so a protected product of the target version is still
    /// ProtectedComponent, and shared beats other-Dassault. A related product with no detected
    /// version becomes Unknown.
    /// </summary>
    private static UninstallOwnership DetermineOwnership(InstalledProduct product, string targetVersion)
    {
        if (product.IsProtected)
        {
            return UninstallOwnership.ProtectedComponent;
        }

        if (product.IsSharedComponent)
        {
            return UninstallOwnership.SharedComponent;
        }

        if (product.IsDassaultRelated && !product.IsSolidWorksRelated)
        {
            return UninstallOwnership.OtherDassaultProduct;
        }

        if (string.IsNullOrWhiteSpace(product.DetectedSolidWorksVersion))
        {
            return UninstallOwnership.Unknown;
        }

        if (!string.Equals(product.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return UninstallOwnership.OtherVersion;
        }

        return UninstallOwnership.TargetVersion;
    }

    /// <summary>
    /// Only TargetVersion together with RegularUninstall yields Include. Unknown falls through to
    /// the default and goes to manual review.
    /// </summary>
    private static (UninstallPlanDisposition Disposition, string Reason) DetermineDisposition(
        UninstallOwnership ownership,
        InstalledProduct product)
    {
        return ownership switch
        {
            UninstallOwnership.TargetVersion when product.RecommendedAction == RecommendedAction.RegularUninstall
                => (UninstallPlanDisposition.Include, "已明确归属于所选版本，并存在正规卸载意图。"),
            UninstallOwnership.TargetVersion
                => (UninstallPlanDisposition.ManualReview, "属于所选版本，但规则未授权自动正规卸载。"),
            UninstallOwnership.OtherVersion
                => (UninstallPlanDisposition.Preserve, "属于未选择的 SOLIDWORKS 版本。"),
            UninstallOwnership.SharedComponent
                => (UninstallPlanDisposition.Preserve, "共享组件可能被其他版本使用。"),
            UninstallOwnership.ProtectedComponent
                => (UninstallPlanDisposition.Preserve, "组件或数据受保护规则约束。"),
            UninstallOwnership.OtherDassaultProduct
                => (UninstallPlanDisposition.Preserve, "属于其他 Dassault 产品，不在本次目标范围。"),
            _ => (UninstallPlanDisposition.ManualReview, "无法证明版本归属，不得自动卸载。")
        };
    }

    private static bool IsRelevantProduct(InstalledProduct product)
        => product.IsSolidWorksRelated || product.IsDassaultRelated;

    private static void PreserveDuplicateCoreMsiWhenOfficialManagerIsTrusted(
        UninstallPlan plan,
        IReadOnlyCollection<InstalledProduct> products,
        string targetVersion)
    {
        // A manager id counts as trusted only if its built item is Include with a Valid command
        // after resolution and verification. Ids are compared case-insensitively.
        var trustedManagerIds = products
            .Where(product => IsInstallationManagerEntry(product, targetVersion))
            .Select(product => product.Id)
            .Where(id => plan.Items.Any(item =>
                string.Equals(item.ProductId, id, StringComparison.OrdinalIgnoreCase) &&
                item.Disposition == UninstallPlanDisposition.Include &&
                item.Command.ValidationStatus == UninstallCommandValidationStatus.Valid))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (trustedManagerIds.Count == 0)
        {
            return;
        }

        // Only core MSI items still marked Include are changed. Each gets Sequence 0 and an empty
        // Missing command, so no second uninstall command exists for the same program.
        foreach (var coreProduct in products.Where(product => IsCoreMsi(product, targetVersion)))
        {
            var item = plan.Items.FirstOrDefault(item => string.Equals(item.ProductId, coreProduct.Id, StringComparison.OrdinalIgnoreCase));
            if (item is not null && item.Disposition == UninstallPlanDisposition.Include)
            {
                item.Disposition = UninstallPlanDisposition.Preserve;
                item.Sequence = 0;
                item.Reason = "同版本主程序已由经过可信验证的官方 SOLIDWORKS Installation Manager 卸载入口代表；核心 MSI 仅保留为产品证据，避免重复卸载。";
                item.Command = new UninstallCommandCandidate
                {
                    Source = UninstallCommandSource.None,
                    ValidationStatus = UninstallCommandValidationStatus.Missing,
                    Reason = "已归并到同版本官方安装管理器入口，不生成第二条执行命令。"
                };
            }
        }
    }

    /// <summary>
    /// A manager entry needs all of these: it is not an MSI, it has no product code, its version
    /// equals the target, its id or registry path names the Installation Manager, and an uninstall
    /// string mentions sldIM.exe.
    /// </summary>
    private static bool IsInstallationManagerEntry(InstalledProduct product, string targetVersion)
    {
        if (product.IsWindowsInstaller || !string.IsNullOrWhiteSpace(product.ProductCode))
        {
            return false;
        }

        if (!string.Equals(product.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var isManagerKey = product.Id.Contains("SolidWorks Installation Manager", StringComparison.OrdinalIgnoreCase) ||
                           (product.RegistryKeyPath?.Contains("SolidWorks Installation Manager", StringComparison.OrdinalIgnoreCase) ?? false);
        if (!isManagerKey)
        {
            return false;
        }

        return (product.UninstallString?.Contains("sldIM.exe", StringComparison.OrdinalIgnoreCase) ?? false) ||
               (product.QuietUninstallString?.Contains("sldIM.exe", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// With target "2024", "SOLIDWORKS 2024" and "SOLIDWORKS 2024 SP3.1" match, while "SOLIDWORKS
    /// 2024 Premium" does not. Escaping makes characters in the version match literally.
    /// </summary>
    private static bool IsCoreMsi(InstalledProduct product, string targetVersion)
    {
        if (!product.IsWindowsInstaller ||
            string.IsNullOrWhiteSpace(product.ProductCode) ||
            !string.Equals(product.DetectedProduct, "SOLIDWORKS", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(product.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Regex.IsMatch(
            product.DisplayName.Trim(),
            "^SOLIDWORKS\\s+" + Regex.Escape(targetVersion) + "(?:\\s+SP[\\d.]+)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The first matching marker wins, so "SOLIDWORKS Flow Simulation" is Simulation, not
    /// MainProduct. The markers are case-insensitive substring checks over the detected product
    /// plus the display name.
    /// </summary>
    private static UninstallComponentRole DetectRole(InstalledProduct product)
    {
        var value = product.DetectedProduct + ' ' + product.DisplayName;
        if (product.IsSharedComponent)
        {
            return UninstallComponentRole.SharedComponent;
        }

        if (Contains(value, "Simulation") || Contains(value, "Plastics") || Contains(value, "Flow"))
        {
            return UninstallComponentRole.Simulation;
        }

        if (Contains(value, "CAM"))
        {
            return UninstallComponentRole.Cam;
        }

        if (Contains(value, "Visualize"))
        {
            return UninstallComponentRole.Visualize;
        }

        if (Contains(value, "Composer"))
        {
            return UninstallComponentRole.Composer;
        }

        if (Contains(value, "Electrical") || Contains(value, "PCB"))
        {
            return UninstallComponentRole.Electrical;
        }

        if (Contains(value, "eDrawings"))
        {
            return UninstallComponentRole.EDrawings;
        }

        if (Contains(value, "Installation Manager"))
        {
            return UninstallComponentRole.InstallationManager;
        }

        if (Contains(value, "Background Downloader"))
        {
            return UninstallComponentRole.BackgroundComponent;
        }

        // MainProduct is reached only after every specific module marker has failed, so any
        // remaining name starting with "SOLIDWORKS " counts as the main program.
        if (string.Equals(product.DetectedProduct, "SOLIDWORKS", StringComparison.OrdinalIgnoreCase) ||
            product.DisplayName.StartsWith("SOLIDWORKS ", StringComparison.OrdinalIgnoreCase))
        {
            return UninstallComponentRole.MainProduct;
        }

        if (Contains(value, "API SDK") || Contains(value, "add-in") || Contains(value, "plugin"))
        {
            return UninstallComponentRole.Extension;
        }

        return UninstallComponentRole.Other;
    }

    private static bool Contains(string value, string marker)
        => value.Contains(marker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower numbers run first: extensions, then add-on modules, then the main product, then
    /// eDrawings, the Installation Manager, background components, and everything else last.
    /// </summary>
    private static int RoleOrder(UninstallComponentRole role)
        => role switch
        {
            UninstallComponentRole.Extension => 10,
            UninstallComponentRole.Simulation or
            UninstallComponentRole.Cam or
            UninstallComponentRole.Visualize or
            UninstallComponentRole.Composer or
            UninstallComponentRole.Electrical => 20,
            UninstallComponentRole.MainProduct => 30,
            UninstallComponentRole.EDrawings => 40,
            UninstallComponentRole.InstallationManager => 50,
            UninstallComponentRole.BackgroundComponent => 60,
            _ => 70
        };
}
