/*
 * Checks how AnalysisService turns a scan result into issues and an overall readiness. The first
 * test covers installed, residual and broken products, protected data and a pending reboot. The
 * second checks that leftover folders count only for versions that are no longer installed. The
 * third compares a failed registry module with a failed process module.
 */
using SWCleanFix.Core.Analysis;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Tests.Core;

public sealed class AnalysisServiceTests
{
    [Fact]
    public void Analyze_ReportsEachProductStateProtectedDataAndPendingReboot()
    {
        // One product in each state, plus protected data and a pending reboot. The expected
        // readiness with all of these present is Blocked.
        var result = new ScanResult
        {
            Products =
            [
                Product("SOLIDWORKS 2022", "2022", ProductState.Installed),
                Product("SOLIDWORKS Installation Manager 2020（主程序已卸载）", "2020", ProductState.Residual),
                Product("SOLIDWORKS 2021", "2021", ProductState.Broken)
            ],
            ProtectedData = [new ProtectedDataItem { FullPath = @"C:\SOLIDWORKS Data", DataType = "Toolbox" }],
            System = new SystemSnapshot { RebootRequired = true, RebootReasons = ["PendingFileRenameOperations"] }
        };

        new AnalysisService().Analyze(result);

        Assert.Equal(InstallationReadiness.Blocked, result.Readiness);
        Assert.Equal(IssueCategory.RegularUninstallAvailable, Issue(result, "SOLIDWORKS 2022").Category);
        Assert.Equal(RecommendedAction.RegularUninstall, Issue(result, "SOLIDWORKS 2022").RecommendedAction);
        Assert.Equal(IssueCategory.RegistryResidue, Issue(result, "SOLIDWORKS Installation Manager 2020（主程序已卸载）").Category);
        Assert.Equal(IssueCategory.InstallationBlocker, Issue(result, "SOLIDWORKS 2021").Category);
        Assert.Equal(IssueCategory.ProtectedUserData, Issue(result, @"C:\SOLIDWORKS Data").Category);
        Assert.Equal(RecommendedAction.Preserve, Issue(result, @"C:\SOLIDWORKS Data").RecommendedAction);
        // Exactly one RebootRequired issue must exist, and it must carry the reboot reason as
        // evidence.
        Assert.Contains("PendingFileRenameOperations", result.Issues.Single(item => item.Category == IssueCategory.RebootRequired).Evidence);
    }

    [Fact]
    public void Analyze_ResidueOfUninstalledVersionWarnsButResidueOfInstalledVersionIsNotReported()
    {
        // 2022 is installed, so only the 2020 folder should produce a residue issue. That single
        // warning is expected to make readiness Warning.
        var result = new ScanResult
        {
            Products = [Product("SOLIDWORKS 2022", "2022", ProductState.Installed)],
            FileSystemItems =
            [
                Folder(@"C:\Program Files\SOLIDWORKS Corp 2020", "2020"),
                Folder(@"C:\Program Files\SOLIDWORKS Corp", "2022")
            ]
        };

        new AnalysisService().Analyze(result);

        var residue = Assert.Single(result.Issues, item => item.Category == IssueCategory.FileSystemResidue);
        Assert.Equal("2020", residue.Version);
        Assert.Equal(InstallationReadiness.Warning, result.Readiness);
    }

    [Fact]
    public void Analyze_FailedCriticalModuleMakesReadinessUnknownAndACleanScanIsReady()
    {
        // A failed module named 注册表 is expected to make readiness Unknown.
        var failed = new ScanResult
        {
            Modules = [new ScanModuleSummary { ModuleName = "注册表", Status = ModuleExecutionStatus.Failed }]
        };
        // This scan also has a failed module, but the test expects one named 后台进程 to leave
        // readiness at Ready.
        var clean = new ScanResult
        {
            Modules = [new ScanModuleSummary { ModuleName = "后台进程", Status = ModuleExecutionStatus.Failed }]
        };

        new AnalysisService().Analyze(failed);
        new AnalysisService().Analyze(clean);

        Assert.Equal(InstallationReadiness.Unknown, failed.Readiness);
        Assert.Equal(InstallationReadiness.Ready, clean.Readiness);
    }

    /// <summary>
    /// Single throws on zero or on several matches, so each lookup also checks that exactly one
    /// issue has that name.
    /// </summary>
    private static IssueItem Issue(ScanResult result, string name) => result.Issues.Single(item => item.Name == name);

    /// <summary>
    /// Id and DisplayName both use the name, and issues are looked up by that name.
    /// </summary>
    private static InstalledProduct Product(string name, string version, ProductState state) => new()
    {
        Id = name,
        DisplayName = name,
        DetectedSolidWorksVersion = version,
        State = state,
        IsSolidWorksRelated = true,
        Evidence = ["SW-PRODUCT-001"]
    };

    private static FileSystemItem Folder(string path, string version) => new()
    {
        FullPath = path,
        Exists = true,
        IsSolidWorksRelated = true,
        DetectedVersion = version,
        RiskLevel = RiskLevel.Medium
    };
}
