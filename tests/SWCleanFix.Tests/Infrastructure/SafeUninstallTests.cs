/*
 * Tests that the uninstall plan builder selects only the products of the chosen version, orders
 * them as numbered steps and preserves every other entry. They also test that the execution
 * orchestrator runs msiexec once per step, and only when the confirmation phrase and the plan
 * fingerprint both match. The constructor fills a shared in-memory inventory with five classified
 * entries. It makes the command runner delete the targeted product from that inventory, so the
 * rescan after each step finds it gone. Execute wires the orchestrator to these same doubles and
 * records each evidence directory so Dispose can delete it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Uninstall;
using SWCleanFix.Infrastructure.Runtime;
using SWCleanFix.Infrastructure.Uninstall;
using SWCleanFix.Rules;

namespace SWCleanFix.Tests.Infrastructure;

public sealed class SafeUninstallTests : IDisposable
{
    /// <summary>
    /// Product codes that the assertions follow: the 2020 main entry and its eDrawings entry are
    /// expected as steps 1 and 2, and the 2021 main entry must be preserved.
    /// </summary>
    private const string Main2020 = "{20202020-0000-0000-0000-000000000001}";
    private const string EDrawings2020 = "{20202020-0000-0000-0000-000000000002}";
    private const string Main2021 = "{20212021-0000-0000-0000-000000000001}";
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Evidence directories returned by each execution, kept so Dispose can delete them as well as
    /// the temp directory.
    /// </summary>
    private readonly List<string> _evidence = [];
    /// <summary>
    /// One inventory object serves both as the product source and as the rescan source, so removals
    /// made by the command runner become visible to the post-step check.
    /// </summary>
    private readonly FakeWindowsInventory _inventory = new();
    private readonly FakeCommandRunner _msiexec = new();
    private readonly string _msiexecPath;

    public SafeUninstallTests()
    {
        // Every uninstall string built in Classified points at this path, and the planned commands
        // are expected to resolve to it as their ExecutablePath.
        _msiexecPath = _temp.Combine("System32", "msiexec.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(_msiexecPath)!);
        File.WriteAllText(_msiexecPath, "msiexec stand-in");
        // The entries are classified with the shipped rule set, so version, shared and protected
        // flags come from the real rules rather than being set by hand.
        var rules = new JsonRuleProvider(Rules.RuleLibraryTests.ShippedRules, NullLogger<JsonRuleProvider>.Instance);
        _inventory.UninstallEntries.AddRange(
        [
            Classified(rules, "SOLIDWORKS 2020 SP05", Main2020),
            Classified(rules, "SOLIDWORKS eDrawings 2020", EDrawings2020),
            Classified(rules, "SOLIDWORKS 2021 SP03", Main2021),
            Classified(rules, "SOLIDWORKS SolidNetWork License Manager 2020", "{20202020-0000-0000-0000-00000000000A}"),
            Classified(rules, "SOLIDWORKS 2020 Toolbox Data", "{20202020-0000-0000-0000-00000000000B}")
        ]);
        // Forces the last entry (the 2020 toolbox data) to be protected, so the plan must report
        // it as ProtectedComponent and preserve it.
        _inventory.UninstallEntries[^1].IsProtected = true;
        // Default runner behaviour: exit code 0 plus removal of the product. Arguments[1] is the
        // product code because the command is built as "/x", code, ... (see the argument assertion
        // in the execution test).
        _msiexec.Respond = request =>
        {
            _inventory.UninstallEntries.RemoveAll(product => product.ProductCode == request.Arguments[1]);
            return new CommandExecutionResult(0, "ok", string.Empty, false);
        };
    }

    public void Dispose()
    {
        // Directory.Exists returns false for null, so any result that had no evidence directory is
        // skipped rather than throwing.
        foreach (var directory in _evidence.Where(Directory.Exists)) Directory.Delete(directory, true);
        _temp.Dispose();
    }

    [Fact]
    public void PlanUninstallsOnlyTheChosenVersionInOrderAndKeepsTheRest()
    {
        var plan = Builder().Build(new UninstallPlanRequest { TargetVersion = "2020", Products = _inventory.UninstallEntries });

        Assert.Equal(UninstallPlanStatus.Ready, plan.Status);
        // Only the two 2020 non-shared, non-protected entries are executed, in input order.
        Assert.Equal([Main2020, EDrawings2020], plan.ExecutionItems.Select(item => item.ProductCode));
        // Step sequence numbers start at 1 and are contiguous.
        Assert.Equal([1, 2], plan.ExecutionItems.Select(item => item.Sequence));
        Assert.All(plan.ExecutionItems, item => Assert.Equal((UninstallCommandValidationStatus.Valid, _msiexecPath), (item.Command.ValidationStatus, item.Command.ExecutablePath)));
        // With the input order of 2021 main, license manager and toolbox data, the excluded items
        // are expected to be other version, shared component and protected component, and all
        // three are preserved rather than removed.
        Assert.Equal(
            [(UninstallOwnership.OtherVersion, UninstallPlanDisposition.Preserve), (UninstallOwnership.SharedComponent, UninstallPlanDisposition.Preserve), (UninstallOwnership.ProtectedComponent, UninstallPlanDisposition.Preserve)],
            plan.Items.Where(item => item.Disposition != UninstallPlanDisposition.Include).Select(item => (item.Ownership, item.Disposition)));

        // A whitespace-only target version blocks the plan outright and yields no items at all,
        // not even preserved ones.
        var noVersion = Builder().Build(new UninstallPlanRequest { TargetVersion = " ", Products = _inventory.UninstallEntries });
        Assert.Equal(UninstallPlanStatus.Blocked, noVersion.Status);
        Assert.Empty(noVersion.Items);
    }

    [Fact]
    public async Task ConfirmedPlanRunsMsiexecInOrderRescansAndPersistsTheTask()
    {
        // ToArray snapshots the list because the runner removes entries from the live inventory
        // during execution.
        var plan = Builder().Build(new UninstallPlanRequest { TargetVersion = "2020", Products = _inventory.UninstallEntries.ToArray() });

        // The phrase names the wrong version, so it must be refused.
        var wrongPhrase = await Execute(plan, "UNINSTALL SOLIDWORKS 2021");
        // An approved fingerprint that differs from the plan's computed one simulates a plan
        // changed after approval.
        var changedPlan = await Execute(plan, "UNINSTALL SOLIDWORKS 2020", approvedFingerprint: new string('0', 64));
        // Both refusals produce no task and start no command.
        Assert.All(new[] { wrongPhrase, changedPlan }, result => Assert.Null(result.Task));
        Assert.Empty(_msiexec.Requests);

        var progress = new List<UninstallExecutionProgress>();
        // SynchronousProgress records each report at once; Progress<T> would post reports through
        // a captured context and could deliver the last one after the assertions run.
        var executed = await Execute(plan, "UNINSTALL SOLIDWORKS 2020", progress: new SynchronousProgress(progress));

        Assert.Equal(UninstallExecutionTaskStatus.Completed, executed.Task!.Status);
        Assert.Equal([Main2020, EDrawings2020], _msiexec.Requests.Select(request => request.Arguments[1]));
        // Each step's verbose msiexec log goes into the evidence directory, named with a two-digit
        // step number.
        var logPath = Path.Combine(executed.EvidenceDirectory!, "step-01.log");
        // Expected msiexec call: /x with the product code, quiet (/qn), no reboot (/norestart),
        // and a verbose log written to the step's log path.
        Assert.Equal(["/x", Main2020, "/qn", "/norestart", "/L*v", logPath], _msiexec.Requests[0].Arguments);
        Assert.All(executed.Task.Steps, step => Assert.True(step.RescanConfirmedAbsent && step.CommandWasStarted));
        Assert.Contains("\"Status\": \"Completed\"", File.ReadAllText(Path.Combine(executed.EvidenceDirectory!, "task-state.json")));
        // The final progress report counts both steps as completed.
        Assert.Equal(2, progress[^1].CompletedSteps);
        // Five entries minus the two uninstalled ones leaves three.
        Assert.Equal(3, _inventory.UninstallEntries.Count);
    }

    [Fact]
    public async Task FailingExitCodeStopsTheLaterSteps()
    {
        // Every call now fails with exit code 1603 and leaves the inventory untouched.
        _msiexec.Respond = _ => new CommandExecutionResult(1603, string.Empty, "fatal error", false);
        var plan = Builder().Build(new UninstallPlanRequest { TargetVersion = "2020", Products = _inventory.UninstallEntries.ToArray() });

        var result = await Execute(plan, "UNINSTALL SOLIDWORKS 2020");

        Assert.Equal(UninstallExecutionTaskStatus.Failed, result.Task!.Status);
        // Only the first step ran; the failure stopped the second from starting.
        Assert.Single(_msiexec.Requests);
        // Sorted by sequence, the steps read Failed then Pending, and the stop reason quotes the
        // exit code.
        Assert.Equal([UninstallExecutionStepStatus.Failed, UninstallExecutionStepStatus.Pending], result.Task.Steps.OrderBy(step => step.Sequence).Select(step => step.Status));
        Assert.Contains("1603", result.Task.StopReason);
    }

    [Fact]
    public void UnsignedUninstallerIsNeverTrusted()
    {
        // The file is unsigned, and the default verifier is used with no delegate, so the real
        // signature check applies.
        var sldIm = _temp.Combine("SOLIDWORKS Installation Manager", "sldIM.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(sldIm)!);
        File.WriteAllText(sldIm, "not signed");

        var result = new UninstallCommandTrustVerifier().Verify(new InstalledProduct(), new UninstallCommandCandidate { ExecutablePath = sldIm });

        Assert.False(result.IsTrusted);
        Assert.Equal(UninstallCommandValidationStatus.Rejected, result.Status);
        // The msiexec.exe written under the temp folder also fails the real Authenticode check,
        // which is why the other tests inject AuthenticodeStandIn.
        Assert.False(AuthenticodeTrustVerifier.Verify(_msiexecPath).IsTrusted);
    }

    [Fact]
    public void InstallationManagerEntryStandsForTheCoreMsiOnlyWithTheFixedRemoveCommand()
    {
        // The folder uses different casing from the unsigned-uninstaller test.
        var sldIm = _temp.Combine("SolidWorks Installation Manager", "sldIM.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(sldIm)!);
        File.WriteAllText(sldIm, "sldIM stand-in");
        // The installed-products XML beside sldIM.exe is the argument of the only accepted /remove
        // form.
        var installedXml = Path.Combine(Path.GetDirectoryName(sldIm)!, "sldIM_installed.xml");
        File.WriteAllText(installedXml, "<installed />");
        var manager = Products.SolidWorks("SolidWorks Installation Manager 2020", "2020");
        // This verifier accepts any path, so the command's argument form alone decides whether the
        // manager entry is valid.
        var builder = new UninstallPlanBuilder(new UninstallCommandResolver(), new UninstallCommandTrustVerifier((path, publisher) =>
            new UninstallCommandTrustResult(UninstallCommandValidationStatus.Valid, "Authenticode 签名有效：CN=" + publisher, ["文件：" + path])));
        // The same manager object is reused, and each call rewrites its UninstallString before
        // building a fresh plan over the inventory plus that entry.
        UninstallPlan Plan(string arguments)
        {
            manager.UninstallString = $"\"{sldIm}\" {arguments}";
            return builder.Build(new UninstallPlanRequest { TargetVersion = "2020", Products = [.. _inventory.UninstallEntries, manager] });
        }

        // With a plain /uninstall switch the manager command is rejected, its reason mentions
        // /remove, and the 2020 main MSI is not marked Preserve.
        var loose = Plan("/uninstall");
        var looseManager = loose.Items.Single(item => item.ProductId == manager.Id);
        Assert.Equal(UninstallCommandValidationStatus.Rejected, looseManager.Command.ValidationStatus);
        Assert.Contains("/remove", looseManager.Command.Reason);
        Assert.NotEqual(UninstallPlanDisposition.Preserve, loose.Items.Single(item => item.ProductCode == Main2020).Disposition);

        // With /remove plus the installed XML, the manager command is valid and the 2020 main MSI
        // becomes Preserve.
        var fixedForm = Plan($"/remove \"{installedXml}\"");
        Assert.Equal(UninstallCommandValidationStatus.Valid, fixedForm.Items.Single(item => item.ProductId == manager.Id).Command.ValidationStatus);
        Assert.Equal(UninstallPlanDisposition.Preserve, fixedForm.Items.Single(item => item.ProductCode == Main2020).Disposition);
    }

    private UninstallPlanBuilder Builder() => new(new UninstallCommandResolver(), new AuthenticodeStandIn());

    /// <summary>
    /// The fingerprint defaults to the one computed from the plan, so only an explicit argument
    /// creates a mismatch. The request also carries the plan's target version, its step count and
    /// the typed phrase.
    /// </summary>
    private async Task<UninstallExecutionResult> Execute(UninstallPlan plan, string confirmation, string? approvedFingerprint = null, IProgress<UninstallExecutionProgress>? progress = null)
    {
        // A new orchestrator is built on each call, with execution enabled in the gate; the
        // inventory is passed twice, once as the product source and once as the rescan source.
        var orchestrator = new UninstallExecutionOrchestrator(
            new UninstallExecutionGate(new FakeRuntimeGuard(), new UninstallExecutionOptions { Enabled = true }, TimeProvider.System),
            new UninstallExecutionCommandPolicy(),
            _msiexec,
            _inventory,
            _inventory,
            new WindowsSystemScanner(NullLogger<WindowsSystemScanner>.Instance),
            new SolidWorksProcessScanner(new JsonRuleProvider(Rules.RuleLibraryTests.ShippedRules, NullLogger<JsonRuleProvider>.Instance), NullLogger<SolidWorksProcessScanner>.Instance),
            TimeProvider.System);
        var result = await orchestrator.ExecuteAsync(
            new UninstallExecutionRequest(plan, approvedFingerprint ?? UninstallPlanFingerprint.Compute(plan), plan.TargetVersion!, plan.ExecutionItems.Count, confirmation),
            progress,
            CancellationToken.None);
        // The evidence directory is recorded even for refused runs; Dispose skips the ones that do
        // not exist.
        _evidence.Add(result.EvidenceDirectory!);
        return result;
    }

    /// <summary>
    /// Builds an installed MSI entry whose flags come from the rule decision for the given name.
    /// Its uninstall string runs the msiexec path with /X and the product code.
    /// </summary>
    private InstalledProduct Classified(IRuleProvider rules, string name, string productCode)
    {
        var decision = rules.ClassifyProduct(name, "Dassault Systemes SolidWorks Corp", null);
        return new InstalledProduct
        {
            Id = "HKLM-Registry64-" + productCode,
            DisplayName = name,
            ProductCode = productCode,
            UninstallString = $"\"{_msiexecPath}\" /X{productCode}",
            IsWindowsInstaller = true,
            InstallContext = ProductInstallContext.Machine,
            State = ProductState.Installed,
            DetectedSolidWorksVersion = decision.Version,
            DetectedProduct = decision.Product,
            IsSolidWorksRelated = decision.IsSolidWorksRelated,
            IsDassaultRelated = decision.IsDassaultRelated,
            IsSharedComponent = decision.IsShared,
            IsProtected = decision.IsProtected,
            RiskLevel = decision.RiskLevel,
            RecommendedAction = decision.RecommendedAction,
            Evidence = [.. decision.Evidence]
        };
    }

    /// <summary>Stands for Windows' Authenticode check, which trusts the msiexec stand-in here.</summary>
    private sealed class AuthenticodeStandIn : IUninstallCommandTrustVerifier
    {
        /// <summary>
        /// Returns Valid for every product and command, whatever the file.
        /// </summary>
        public UninstallCommandTrustResult Verify(InstalledProduct product, UninstallCommandCandidate command) =>
            new(UninstallCommandValidationStatus.Valid, "Authenticode 签名有效：CN=Microsoft Windows", ["文件：" + command.ExecutablePath]);
    }

    /// <summary>
    /// Adds each report to the list on the caller's thread, so the list is complete when
    /// ExecuteAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(List<UninstallExecutionProgress> values) : IProgress<UninstallExecutionProgress>
    {
        public void Report(UninstallExecutionProgress value) => values.Add(value);
    }
}
