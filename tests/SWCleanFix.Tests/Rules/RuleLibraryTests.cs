/*
 * Checks the rule files copied beside the test assembly in two ways. First, the shipped set must
 * load without validation errors and classify a sample product, path, service, DraftSight entry
 * and process as expected. Second, a copy that leaves out the readiness rule file must make the
 * provider report itself unhealthy and name that file in an error.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Rules;

namespace SWCleanFix.Tests.Rules;

public sealed class RuleLibraryTests
{
    /// <summary>
    /// Resolved against the test output folder rather than the source tree; the updater tests reuse
    /// this path as the source for their packages.
    /// </summary>
    internal static string ShippedRules => Path.Combine(AppContext.BaseDirectory, "Rules");

    [Fact]
    public void ShippedRulesLoadHealthyAndClassifyAsTheirRulesSay()
    {
        var rules = new JsonRuleProvider(ShippedRules, NullLogger<JsonRuleProvider>.Instance);

        // Joining the errors into the assertion message shows every validation failure when the
        // library loads unhealthy.
        Assert.True(rules.IsHealthy, string.Join("; ", rules.ValidationErrors));

        var product = rules.ClassifyProduct("SOLIDWORKS 2020 SP05", "Dassault Systemes SolidWorks Corp", "28.50.5025");
        Assert.True(product.IsSolidWorksRelated);
        Assert.Equal(("SOLIDWORKS", "2020", RecommendedAction.RegularUninstall), (product.Product, product.Version, product.RecommendedAction));
        Assert.Contains("SW-PRODUCT-001", product.Evidence);

        var toolbox = rules.ClassifyPath(@"C:\SOLIDWORKS Data\browser");
        Assert.True(toolbox.IsProtected);
        Assert.Equal(RecommendedAction.Preserve, toolbox.RecommendedAction);

        var license = rules.ClassifyService("SolidWorks Flexnet Server", "SolidNetWork License Manager", null);
        Assert.True(license.IsShared);
        Assert.Equal(RecommendedAction.Preserve, license.RecommendedAction);

        var draftSight = rules.ClassifyProduct("DraftSight 2024", "Dassault Systemes");
        Assert.False(draftSight.IsSolidWorksRelated);
        Assert.True(draftSight.IsDassaultRelated && draftSight.IsProtected);
        Assert.Equal(RecommendedAction.Preserve, draftSight.RecommendedAction);

        var process = rules.ClassifyProcess("SLDWORKS.exe", null, null);
        Assert.Contains("SW-PROCESS-001", process.Evidence);
    }

    [Fact]
    public void MissingRequiredRuleFileMakesTheLibraryUnhealthy()
    {
        using var temp = new TempDirectory();
        // The ordinal suffix match drops only the readiness file, so its absence is the only fault
        // in the copied set.
        foreach (var file in Directory.GetFiles(ShippedRules).Where(file => !file.EndsWith("readiness-rules.json", StringComparison.Ordinal)))
        {
            File.Copy(file, temp.Combine(Path.GetFileName(file)));
        }

        var rules = new JsonRuleProvider(temp.Path, NullLogger<JsonRuleProvider>.Instance);

        Assert.False(rules.IsHealthy);
        Assert.Contains(rules.ValidationErrors, error => error.Contains("readiness-rules.json", StringComparison.Ordinal));
    }
}
