/*
 * Runs the full scan coordinator over real folders in a temp directory with an inventory whose
 * registry read throws. Also drives the repair task manager through its states, using the JSON
 * task store and a clock that moves only when told to. TestRules copies the shipped rule files,
 * adds a folders.json listing the test's own folders, and builds a ScanCoordinator from the real
 * scanners plus the inventory double. ManualTime supplies the timestamps that decide the order in
 * which tasks are listed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SWCleanFix.Core.Analysis;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Repair;
using SWCleanFix.Core.Scan;
using SWCleanFix.Infrastructure.FileSystem;
using SWCleanFix.Infrastructure.Runtime;
using SWCleanFix.Rules;

namespace SWCleanFix.Tests.Infrastructure;

public sealed class ScanJobTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ScanFindsProductsFoldersAndProtectedDataAndReportsAThrowingModuleAsFailed()
    {
        // A 2020 residue folder holding one file, so the scan should report a file count of 1 and
        // version 2020.
        var residue = Directory.CreateDirectory(_temp.Combine("ProgramData", "SOLIDWORKS", "SOLIDWORKS 2020")).FullName;
        File.WriteAllText(Path.Combine(residue, "swSettings.xml"), "<settings/>");
        // Creates a browser subfolder and keeps its parent, so the protected data folder exists
        // and is not empty.
        var toolbox = Directory.CreateDirectory(_temp.Combine("SOLIDWORKS Data", "browser")).Parent!.FullName;
        // The install folder of the registered 2022 product; it should be scanned but not reported
        // as residue.
        var installed = Directory.CreateDirectory(_temp.Combine("Program Files", "SOLIDWORKS Corp 2022")).FullName;
        // folders.json lists the residue folder as SW-FOLDER-001 and the toolbox folder as
        // SW-FOLDER-002.
        var rules = TestRules.Create(_temp.Combine("Rules"), residue, toolbox);
        // The registry read throws, which should fail one module without aborting the scan.
        var inventory = new FakeWindowsInventory { RegistryFailure = new IOException("registry unavailable") };
        inventory.UninstallEntries.Add(Products.SolidWorks("SOLIDWORKS 2022 SP01", "2022", installed));

        var result = await TestRules.Scanner(rules, inventory).ScanAsync(null!, CancellationToken.None);

        // All eight modules report, and only the module fed by the failing registry read is marked
        // Failed.
        Assert.Equal(8, result.Modules.Count);
        Assert.Equal(ModuleExecutionStatus.Failed, result.Modules.Single(module => module.ModuleName == "注册表").Status);
        // With a failed module, readiness is expected to be Unknown.
        Assert.Equal(InstallationReadiness.Unknown, result.Readiness);
        Assert.Equal("SOLIDWORKS 2022 SP01", Assert.Single(result.Products).DisplayName);
        var residueItem = result.FileSystemItems.Single(item => item.FullPath == residue);
        Assert.True(residueItem.Exists);
        Assert.Equal((1, "2020", "Readable"), (residueItem.FileCount, residueItem.DetectedVersion, residueItem.AccessStatus));
        Assert.Contains(result.FileSystemItems, item => item.FullPath == installed && item.DetectedVersion == "2022");
        Assert.Equal(toolbox, Assert.Single(result.ProtectedData).FullPath);
        Assert.Contains(result.Issues, issue => issue.Category == IssueCategory.FileSystemResidue && issue.Name == residue && issue.Version == "2020");
        Assert.Contains(result.Issues, issue => issue.Category == IssueCategory.ProtectedUserData && issue.Name == toolbox);
        Assert.Contains(result.Issues, issue => issue.Category == IssueCategory.RegularUninstallAvailable && issue.Version == "2022");
        // The install folder of a registered product yields an uninstall issue for 2022 but no
        // issue of its own.
        Assert.DoesNotContain(result.Issues, issue => issue.Name == installed);
    }

    [Fact]
    public async Task TaskStoreThroughRepairTaskManagerFollowsTheStateMachine()
    {
        // A fixed starting instant, so creation times are deterministic.
        var time = new ManualTime(new DateTimeOffset(2026, 1, 1, 8, 0, 0, TimeSpan.Zero));
        var storage = new RepairStorageOptions(_temp.Combine("Backups"), _temp.Combine("Quarantine"));
        var manager = new RepairTaskManager(new SWCleanFix.Infrastructure.Repair.JsonRepairTaskStore(storage), storage, time);

        var older = await manager.CreateAsync(new CreateRepairTaskRequest("SOLIDWORKS 2020 残留清理"), CancellationToken.None);
        // The second task is created one minute later, which makes it list first at the end.
        time.Advance(TimeSpan.FromMinutes(1));
        var task = await manager.CreateAsync(new CreateRepairTaskRequest("SOLIDWORKS 2021 残留清理"), CancellationToken.None);
        // Jumping straight from a new task to Executing is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.TransitionAsync(task.TaskId, RepairTaskState.Executing, null, CancellationToken.None));
        await manager.TransitionAsync(task.TaskId, RepairTaskState.Preparing, "预检通过", CancellationToken.None);
        await manager.TransitionAsync(task.TaskId, RepairTaskState.BackingUp, null, CancellationToken.None);
        var operation = await manager.AddOperationAsync(task.TaskId,
            new CreateRepairOperationRequest(RepairOperationType.RegistryBackup, @"HKCU\Software\SolidWorks\SOLIDWORKS 2021", "SW-REG-HKCU-001", RiskLevel.High, RollbackSupported: true),
            CancellationToken.None);
        // Still refused from BackingUp while the added operation has no Success result; after the
        // update on the next line the same transition is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.TransitionAsync(task.TaskId, RepairTaskState.Executing, null, CancellationToken.None));
        await manager.UpdateOperationAsync(task.TaskId, operation.OperationId, item => item.Result = RepairOperationResult.Success, CancellationToken.None);
        await manager.TransitionAsync(task.TaskId, RepairTaskState.Executing, null, CancellationToken.None);
        await manager.TransitionAsync(task.TaskId, RepairTaskState.Completed, null, CancellationToken.None);

        var stored = await manager.GetAsync(task.TaskId, CancellationToken.None);
        Assert.Equal(RepairTaskState.Completed, stored.State);
        // The history records only the four accepted transitions; the refused attempts leave no
        // entries.
        Assert.Equal([RepairTaskState.Preparing, RepairTaskState.BackingUp, RepairTaskState.Executing, RepairTaskState.Completed], stored.StateHistory.Select(item => item.To));
        var storedOperation = Assert.Single(stored.Operations);
        Assert.Equal((RepairOperationResult.Success, RepairRollbackStatus.NotStarted), (storedOperation.Result, storedOperation.RollbackStatus));
        // The manifest is persisted under BackupRoot in a folder named after the task id.
        Assert.True(File.Exists(Path.Combine(storage.BackupRoot, task.TaskId, "repair-task-manifest.json")));
        // Tasks are expected newest first.
        Assert.Equal([task.TaskId, older.TaskId], (await manager.ListAsync(CancellationToken.None)).Select(item => item.TaskId));
    }
}

/// <summary>
/// A TimeProvider whose current time changes only through Advance; GetUtcNow is the only member it
/// overrides.
/// </summary>
internal sealed class ManualTime(DateTimeOffset now) : TimeProvider
{
    private DateTimeOffset _now = now;

    public override DateTimeOffset GetUtcNow() => _now;

    public void Advance(TimeSpan by) => _now += by;
}

internal static class TestRules
{
    /// <summary>The shipped rule files with folders.json pointing at folders that a test creates.</summary>
    public static JsonRuleProvider Create(string directory, params string[] folders)
    {
        // File.Copy does not overwrite, so the target directory must not already contain these
        // files.
        Directory.CreateDirectory(directory);
        foreach (var file in Directory.GetFiles(Rules.RuleLibraryTests.ShippedRules))
        {
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        }

        // Rule ids are numbered from 001 in argument order, and each folder gets Medium risk and a
        // Review action.
        var rules = folders.Select((path, index) => new { RuleId = $"SW-FOLDER-{index + 1:000}", Product = "SOLIDWORKS", Path = path, RiskLevel = "Medium", RecommendedAction = "Review" });
        // Written after the copy, this replaces any shipped folders.json with one naming only the
        // given folders.
        File.WriteAllText(Path.Combine(directory, "folders.json"), System.Text.Json.JsonSerializer.Serialize(new { SchemaVersion = 1, Rules = rules }));
        return new JsonRuleProvider(directory, NullLogger<JsonRuleProvider>.Instance);
    }

    /// <summary>The real scan modules, with the registry and Windows Installer reads taken from the double.</summary>
    public static ScanCoordinator Scanner(IRuleProvider rules, FakeWindowsInventory inventory) => new(
        new WindowsSystemScanner(NullLogger<WindowsSystemScanner>.Instance),
        inventory,
        inventory,
        new KnownLocationFileSystemScanner(rules, NullLogger<KnownLocationFileSystemScanner>.Instance),
        inventory,
        new SolidWorksProcessScanner(rules, NullLogger<SolidWorksProcessScanner>.Instance),
        new SolidWorksServiceScanner(rules, NullLogger<SolidWorksServiceScanner>.Instance),
        new ProtectedDataScanner(rules, NullLogger<ProtectedDataScanner>.Instance),
        new AnalysisService(),
        NullLogger<ScanCoordinator>.Instance);
}
