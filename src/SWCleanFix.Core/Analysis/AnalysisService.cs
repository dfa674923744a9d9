/*
 * Turns a filled ScanResult into a list of issues and one installation-readiness verdict, written
 * back into the same object. Analyze rebuilds Issues from products, file-system items, registry
 * keys, protected data, processes, services and the reboot flag, in that order. File and registry
 * residue is dropped when HasMatchingInstalledProduct finds a live installation of the same
 * version. Readiness is then chosen by priority: critical module failure, then blockers, then
 * warnings.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Analysis;

public sealed class AnalysisService : IAnalysisService
{
    /// <summary>
    /// Names of scan modules whose failure makes readiness Unknown; the default comparer matches
    /// ModuleName exactly and case-sensitively.
    /// </summary>
    private static readonly HashSet<string> CriticalModules =
    [
        "系统环境",
        "已安装产品",
        "Windows Installer",
        "程序目录",
        "注册表"
    ];

    public void Analyze(ScanResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Clearing first means running Analyze again on the same result rebuilds the issues rather
        // than appending duplicates.
        result.Issues.Clear();

        // The same product can appear in both Products and MsiProducts. DistinctBy keys on
        // ProductCode, falling back to Id, ignoring case, and keeps the first seen, so the
        // Products entry wins.
        foreach (var product in result.Products.Concat(result.MsiProducts)
                     .Where(item => item.IsSolidWorksRelated)
                     .DistinctBy(item => item.ProductCode ?? item.Id, StringComparer.OrdinalIgnoreCase))
        {
            // Residual maps to RegistryResidue, Medium and Review. Absent or Broken maps to
            // InstallationBlocker and High, with Preserve if protected and Review otherwise. Every
            // other state maps to RegularUninstallAvailable, Low and RegularUninstall.
            var installationManagerResidue = product.State == ProductState.Residual;
            var abnormal = product.State is ProductState.Absent or ProductState.Broken;
            // Version prefers the detected SOLIDWORKS version over DisplayVersion; ToList gives
            // the issue its own evidence list.
            result.Issues.Add(new IssueItem
            {
                Category = installationManagerResidue
                    ? IssueCategory.RegistryResidue
                    : abnormal
                        ? IssueCategory.InstallationBlocker
                        : IssueCategory.RegularUninstallAvailable,
                Name = product.DisplayName,
                Version = product.DetectedSolidWorksVersion ?? product.DisplayVersion,
                Status = installationManagerResidue
                    ? "Installation Manager 残留入口"
                    : abnormal
                        ? "安装状态异常"
                        : "安装记录存在",
                RiskLevel = installationManagerResidue ? RiskLevel.Medium : abnormal ? RiskLevel.High : RiskLevel.Low,
                RecommendedAction = installationManagerResidue
                    ? RecommendedAction.Review
                    : abnormal
                        ? product.IsProtected ? RecommendedAction.Preserve : RecommendedAction.Review
                        : RecommendedAction.RegularUninstall,
                Recommendation = installationManagerResidue
                    ? "仅报告该卸载入口，不将其视为已安装的 SOLIDWORKS 主程序，也不自动清理。"
                    : abnormal
                        ? product.IsProtected
                            ? "安装记录异常且属于受保护组件，需要人工检查并保留；第一阶段不会修改该记录。"
                            : "安装记录异常，需要人工检查；第一阶段不会修改该记录。"
                        : "如需移除，应在后续阶段优先调用正规卸载程序。",
                Evidence = product.Evidence.ToList()
            });
        }

        // Items that no longer exist or are protected never become residue issues here.
        foreach (var item in result.FileSystemItems.Where(item => item.Exists && item.IsSolidWorksRelated))
        {
            if (item.IsProtected)
            {
                continue;
            }
            // A directory tied to an installed or advertised version is treated as part of that
            // installation. With no detected version, any such product suppresses it.
            if (HasMatchingInstalledProduct(result, item.DetectedVersion))
            {
                continue;
            }

            result.Issues.Add(new IssueItem
            {
                Category = IssueCategory.FileSystemResidue,
                Name = item.FullPath,
                Version = item.DetectedVersion,
                Status = "疑似残留目录",
                RiskLevel = item.RiskLevel,
                RecommendedAction = RecommendedAction.Review,
                Recommendation = "当前仅报告。确认目标版本归属后，后续阶段可备份并隔离。",
                Evidence = item.Evidence.ToList()
            });
        }

        // Keys are grouped by Hive, a backslash and KeyPath, ignoring case, so several items under
        // one key produce a single issue.
        foreach (var group in result.RegistryItems
                     .Where(item => item.IsSolidWorksRelated && !item.IsProtected)
                     .GroupBy(item => item.Hive + "\\" + item.KeyPath, StringComparer.OrdinalIgnoreCase))
        {
            // Version and risk come from the first item only; the other items contribute just
            // their evidence, with duplicates removed.
            var first = group.First();
            if (HasMatchingInstalledProduct(result, first.DetectedVersion))
            {
                continue;
            }

            result.Issues.Add(new IssueItem
            {
                Category = IssueCategory.RegistryResidue,
                Name = group.Key,
                Version = first.DetectedVersion,
                Status = "疑似注册表残留",
                RiskLevel = first.RiskLevel,
                RecommendedAction = RecommendedAction.Review,
                Recommendation = "当前仅报告，不修改注册表；无法确认归属时必须保留。",
                Evidence = group.SelectMany(item => item.Evidence).Distinct().ToList()
            });
        }

        // Every protected item is reported as Critical and Preserve. ProtectedUserData is neither
        // a blocker nor a warning, so it never changes readiness.
        result.Issues.AddRange(result.ProtectedData.Select(item => new IssueItem
        {
            Category = IssueCategory.ProtectedUserData,
            Name = item.FullPath,
            Version = item.DetectedVersion,
            Status = "受保护数据",
            RiskLevel = RiskLevel.Critical,
            RecommendedAction = RecommendedAction.Preserve,
            Recommendation = "保留，不参与自动清理。",
            Evidence = item.Evidence.ToList()
        }));

        foreach (var process in result.Processes.Where(item => item.MayBlockInstall))
        {
            result.Issues.Add(new IssueItem
            {
                Category = IssueCategory.InstallationBlocker,
                Name = $"{process.ProcessName} (PID {process.ProcessId})",
                Version = process.DetectedVersion,
                Status = "相关进程正在运行",
                RiskLevel = RiskLevel.Medium,
                RecommendedAction = RecommendedAction.Review,
                Recommendation = "安装或卸载前应正常关闭该进程；第一阶段不会结束进程。",
                Evidence = process.Evidence.ToList()
            });
        }

        // Shared services count as warnings only. The next loop excludes them, so a shared service
        // is never a blocker.
        foreach (var service in result.Services.Where(item => item.IsShared))
        {
            result.Issues.Add(new IssueItem
            {
                Category = IssueCategory.SharedComponent,
                Name = service.DisplayName,
                Version = service.DetectedVersion,
                Status = "共享服务状态：" + service.Status,
                RiskLevel = RiskLevel.High,
                RecommendedAction = RecommendedAction.Preserve,
                Recommendation = "共享许可或数据服务默认保留；它不会单独阻止安装就绪判定。",
                Evidence = service.Evidence.ToList()
            });
        }

        foreach (var service in result.Services.Where(item => !item.IsShared && item.MayBlockInstall))
        {
            result.Issues.Add(new IssueItem
            {
                Category = IssueCategory.InstallationBlocker,
                Name = service.DisplayName,
                Version = service.DetectedVersion,
                Status = "服务状态：" + service.Status,
                RiskLevel = RiskLevel.Medium,
                RecommendedAction = RecommendedAction.Review,
                Recommendation = "安装或卸载前检查该服务；第一阶段不会停止或修改服务。",
                Evidence = service.Evidence.ToList()
            });
        }

        // A pending reboot counts as a blocker and carries no version.
        if (result.System.RebootRequired)
        {
            result.Issues.Add(new IssueItem
            {
                Category = IssueCategory.RebootRequired,
                Name = "系统存在待重启状态",
                Status = "可能阻止安装",
                RiskLevel = RiskLevel.High,
                RecommendedAction = RecommendedAction.Review,
                Recommendation = "保存工作并重启 Windows，然后重新扫描。",
                Evidence = result.System.RebootReasons.ToList()
            });
        }

        // Cancelled and PartialSuccess on a critical module do not force Unknown.
        var criticalModuleUnavailable = result.Modules.Any(module =>
            CriticalModules.Contains(module.ModuleName) &&
            module.Status is ModuleExecutionStatus.Failed
                or ModuleExecutionStatus.AccessDenied
                or ModuleExecutionStatus.NotSupported);

        // Blockers are InstallationBlocker and RebootRequired issues. Warnings are residue,
        // SharedComponent and ManualReview issues.
        var blockCount = result.Issues.Count(issue => issue.Category is IssueCategory.InstallationBlocker or IssueCategory.RebootRequired);
        var warningCount = result.Issues.Count(issue =>
            issue.Category is IssueCategory.FileSystemResidue or IssueCategory.RegistryResidue ||
            issue.Category is IssueCategory.SharedComponent or IssueCategory.ManualReview);

        // Priority is Unknown, then Blocked, then Warning, then Ready. For example, one failed
        // critical module plus two blockers yields Unknown, and the summary does not mention the
        // blockers.
        if (criticalModuleUnavailable)
        {
            result.Readiness = InstallationReadiness.Unknown;
            result.ReadinessSummary = "关键扫描模块未完整执行，无法可靠判断是否可以安装。";
            return;
        }

        if (blockCount > 0)
        {
            result.Readiness = InstallationReadiness.Blocked;
            result.ReadinessSummary = $"发现 {blockCount} 个潜在安装阻塞项，当前不建议直接安装。";
            return;
        }

        // An intact installation alone, reported as RegularUninstallAvailable, is enough for
        // Warning.
        if (warningCount > 0 || result.Issues.Any(issue => issue.Category == IssueCategory.RegularUninstallAvailable))
        {
            result.Readiness = InstallationReadiness.Warning;
            result.ReadinessSummary = "检测到现有安装或疑似残留，请查看扫描依据后再决定。";
            return;
        }

        result.Readiness = InstallationReadiness.Ready;
        result.ReadinessSummary = "未发现明显安装阻塞项。此结论仅基于本次只读扫描。";
    }

    /// <summary>
    /// Considers related products from both lists in the Installed or Advertised state. A blank
    /// version returns true if any exist. Otherwise it compares only DetectedSolidWorksVersion,
    /// ignoring case; DisplayVersion is not used.
    /// </summary>
    private static bool HasMatchingInstalledProduct(ScanResult result, string? version)
    {
        var products = result.Products.Concat(result.MsiProducts)
            .Where(item => item.IsSolidWorksRelated && item.State is ProductState.Installed or ProductState.Advertised)
            .ToArray();

        if (string.IsNullOrWhiteSpace(version))
        {
            return products.Length > 0;
        }

        return products.Any(item =>
            string.Equals(item.DetectedSolidWorksVersion, version, StringComparison.OrdinalIgnoreCase));
    }
}
