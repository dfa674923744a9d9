/*
 * Runs residual cleanup end to end against temporary folders and a fake reg.exe. The tests cover
 * planning from the shipped rules, confirmed execution that quarantines folders and deletes
 * backed-up registry keys, rollback of both, and refusal to delete when a backup has changed. The
 * fake command runner records every request and, for export only, writes a .reg file to the
 * requested path, so tests can assert the exact sequence of reg.exe verbs. One test redirects
 * ProgramData and LocalAppData, which are process-wide, and Dispose restores them along with
 * deleting each evidence directory the orchestrator returned.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Repair;
using SWCleanFix.Core.Residual;
using SWCleanFix.Core.Security;
using SWCleanFix.Infrastructure.Repair;
using SWCleanFix.Rules;

namespace SWCleanFix.Tests.Infrastructure;

public sealed class ResidualCleanupTests : IDisposable
{
    private const string RegistryKey = @"Software\SolidWorks\SOLIDWORKS 2020";
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// Evidence directories returned by each execution. Dispose deletes those that still exist.
    /// </summary>
    private readonly List<string> _evidence = [];
    private readonly RepairStorageOptions _storage;
    private readonly FakeRuntimeGuard _guard = new();
    /// <summary>
    /// Every command the services run goes to this fake, and ExportRegistry decides its output.
    /// </summary>
    private readonly FakeCommandRunner _regExe = new() { Respond = ExportRegistry };
    private readonly RepairTaskManager _tasks;
    /// <summary>
    /// The original values are saved here because Dispose must restore them after the planning test
    /// overwrites them.
    /// </summary>
    private readonly string? _programData = Environment.GetEnvironmentVariable("ProgramData");
    private readonly string? _localAppData = Environment.GetEnvironmentVariable("LocalAppData");

    public ResidualCleanupTests()
    {
        _storage = new RepairStorageOptions(_temp.Combine("Backups"), _temp.Combine("Quarantine"));
        // The task manager stores task state as JSON using the same backup and quarantine roots
        // that the services below use.
        _tasks = new RepairTaskManager(new JsonRepairTaskStore(_storage), _storage, TimeProvider.System);
    }

    public void Dispose()
    {
        foreach (var directory in _evidence.Where(Directory.Exists)) Directory.Delete(directory, true);
        Environment.SetEnvironmentVariable("ProgramData", _programData);
        Environment.SetEnvironmentVariable("LocalAppData", _localAppData);
        _temp.Dispose();
    }

    [Fact]
    public async Task PlanFromTheShippedRulesSelectsTheTargetsFoldersPreservesProtectedDataAndHasAStableFingerprint()
    {
        Environment.SetEnvironmentVariable("ProgramData", _temp.Combine("ProgramData"));
        Environment.SetEnvironmentVariable("LocalAppData", _temp.Combine("LocalAppData"));
        // Creates 2022 residue in ProgramData (with a templates folder) and in LocalAppData, plus
        // a 2024 folder that must not appear in a 2022 plan.
        var withTemplates = CreateResidue(Environment.ExpandEnvironmentVariables(@"%ProgramData%\SOLIDWORKS\SOLIDWORKS 2022"));
        CreateResidue(withTemplates, @"\templates");
        var localAppData = CreateResidue(Environment.ExpandEnvironmentVariables(@"%LocalAppData%\SolidWorks\SOLIDWORKS 2022"));
        CreateResidue(Environment.ExpandEnvironmentVariables(@"%ProgramData%\SOLIDWORKS\SOLIDWORKS 2024"));
        var rules = new JsonRuleProvider(Rules.RuleLibraryTests.ShippedRules, NullLogger<JsonRuleProvider>.Instance);
        var inventory = new FakeWindowsInventory();
        inventory.RegistryItems.Add(Registry(@"Software\SolidWorks\SOLIDWORKS 2022", "2022"));
        // The scan runs the shipped rules over the fake inventory, which holds only the 2022 HKCU
        // key. Null is passed for the progress argument.
        var scan = await TestRules.Scanner(rules, inventory).ScanAsync(null!, CancellationToken.None);
        var factory = new ResidualPlanFactory(rules, new ResidualPlanBuilder(new ResidualClassifier()));

        var snapshot = factory.Create(scan, "2022");

        Assert.Equal(ResidualPlanStatus.Ready, snapshot.Plan.Status);
        // Only the LocalAppData folder and the registry key are selected by default. Registry
        // targets take the form Hive|View|KeyPath.
        Assert.Equal(
            [localAppData, @"HKCU|Default|Software\SolidWorks\SOLIDWORKS 2022"],
            snapshot.Plan.Items.Where(item => item.SelectedByDefault).Select(item => item.Target).Order());
        Assert.All(snapshot.Plan.Items.Where(item => item.SelectedByDefault), item => Assert.Equal(ResidualPlanDisposition.Quarantine, item.Disposition));
        // The ProgramData folder that holds templates is kept with Preserve rather than
        // quarantined.
        Assert.Equal(ResidualPlanDisposition.Preserve, snapshot.Plan.Items.Single(item => item.Target == withTemplates).Disposition);
        Assert.DoesNotContain(snapshot.Plan.Items, item => item.Target.Contains("2024"));

        // The same scan gives the same fingerprint. Marking one folder locked changes it, so a
        // plan confirmed before a file became locked no longer matches.
        var fingerprint = ResidualPlanFingerprint.Compute(snapshot);
        Assert.Equal(fingerprint, ResidualPlanFingerprint.Compute(factory.Create(scan, "2022")));
        scan.FileSystemItems.Single(item => item.FullPath == localAppData).IsLocked = true;
        Assert.NotEqual(fingerprint, ResidualPlanFingerprint.Compute(factory.Create(scan, "2022")));
    }

    [Fact]
    public async Task ConfirmedPlanQuarantinesAndDeletesBackedUpRootsThenRollbackRestoresWithoutOverwriting()
    {
        var programData = CreateResidue("ProgramData", "SOLIDWORKS", "SOLIDWORKS 2020");
        var appData = CreateResidue("AppData", "SolidWorks", "SOLIDWORKS 2020");
        var toolbox = CreateResidue("SOLIDWORKS Data");
        var rules = TestRules.Create(_temp.Combine("Rules"), programData, appData, toolbox);
        var inventory = new FakeWindowsInventory();
        inventory.RegistryItems.Add(Registry(RegistryKey, "2020"));
        var scanner = TestRules.Scanner(rules, inventory);
        var factory = new ResidualPlanFactory(rules, new ResidualPlanBuilder(new ResidualClassifier()));
        var quarantine = new FileQuarantineService(_tasks, _guard, new RepairSafetyPolicy(), _storage, TimeProvider.System, NullLogger<FileQuarantineService>.Instance);
        var orchestrator = new ResidualExecutionOrchestrator(_guard, _tasks, quarantine,
            new RegistryBackupService(_tasks, _guard, _regExe, _storage, TimeProvider.System, NullLogger<RegistryBackupService>.Instance),
            new RegistryDeleteService(_tasks, _guard, _regExe, TimeProvider.System, NullLogger<RegistryDeleteService>.Instance),
            scanner, factory, new RegistryResidualRootPlanBuilder(), new ResidualExecutionReportBuilder());
        var snapshot = factory.Create(await scanner.ScanAsync(null!, CancellationToken.None), "2020");
        var fingerprint = ResidualPlanFingerprint.Compute(snapshot);
        // The confirmation phrase is derived from the snapshot. A different phrase is refused with
        // a message that contains the required one.
        var phrase = ResidualExecutionOrchestrator.RequiredConfirmation(snapshot);

        var wrongPhrase = await Execute(orchestrator, new ResidualExecutionRequest(snapshot, fingerprint, "CLEAN SOLIDWORKS 2020"));
        // With the registry key removed, the orchestrator's fresh scan differs from the confirmed
        // plan and execution is refused. The key is put back afterwards so the real run matches.
        inventory.RegistryItems.Clear();
        var changedPlan = await Execute(orchestrator, new ResidualExecutionRequest(snapshot, fingerprint, phrase));
        inventory.RegistryItems.Add(Registry(RegistryKey, "2020"));

        Assert.Contains(wrongPhrase.BlockingReasons, reason => reason.Contains(phrase, StringComparison.Ordinal));
        Assert.Contains("当前扫描与已确认计划不一致；必须重新生成并确认计划。", changedPlan.BlockingReasons);
        // Neither refused run produced a report, removed a folder or called reg.exe.
        Assert.All(new[] { wrongPhrase, changedPlan }, result => Assert.Null(result.Report));
        Assert.True(Directory.Exists(programData) && Directory.Exists(appData));
        Assert.Empty(_regExe.Requests);

        var result = await Execute(orchestrator, new ResidualExecutionRequest(snapshot, fingerprint, phrase));

        Assert.Empty(result.BlockingReasons);
        Assert.Equal(ResidualExecutionReportStatus.Passed, result.Report.Status);
        // Both residue folders are gone after execution, while the protected folder's marker
        // remains.
        Assert.False(Directory.Exists(programData) || Directory.Exists(appData));
        Assert.True(File.Exists(Path.Combine(toolbox, "marker.txt")));
        var executed = await _tasks.GetAsync(result.TaskId, CancellationToken.None);
        Assert.Equal(RepairTaskState.Completed, executed.State);
        // Each recorded operation's evidence is checked against the current state on disk.
        Assert.All(executed.Operations, operation => Assert.True(new RepairEvidenceInspector().Inspect(operation).IsConsistent));
        var report = JsonSerializer.Deserialize<ResidualExecutionReport>(
            File.ReadAllText(Path.Combine(result.EvidenceDirectory, "residual-execution-report.json")),
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
        // Three successes match the two quarantined folders plus the one deleted registry key. The
        // protected folder is counted separately.
        Assert.Equal(3, report.Succeeded);
        Assert.Equal(1, report.Protected);
        Assert.True(report.ProtectedInventoryUnchanged);
        // reg.exe ran exactly twice: one export for the backup, then one delete.
        Assert.Equal(["export", "delete"], _regExe.Requests.Select(request => request.Arguments[0]));

        // Recreating the AppData folder with new content stands in for a reinstall. Restoring it
        // must not overwrite: the status is SucceededWithConflictPath, the residue goes to a
        // different RestoredPath, and new.txt is kept.
        Directory.CreateDirectory(appData);
        File.WriteAllText(Path.Combine(appData, "new.txt"), "reinstalled");
        // Files are rolled back first, and the task state is still Completed. The registry
        // rollback afterwards moves the task to RolledBack.
        var files = await quarantine.RollbackAsync(result.TaskId, CancellationToken.None);
        var registry = await new RegistryRollbackService(_tasks, _guard, _regExe, _storage, TimeProvider.System, NullLogger<RegistryRollbackService>.Instance)
            .RollbackAsync(result.TaskId, CancellationToken.None);

        Assert.Equal(RepairTaskState.Completed, files.FinalState);
        Assert.Equal(RepairRollbackStatus.Succeeded, files.Items.Single(item => item.OriginalPath == programData).Status);
        var conflict = files.Items.Single(item => item.OriginalPath == appData);
        Assert.Equal(RepairRollbackStatus.SucceededWithConflictPath, conflict.Status);
        Assert.True(File.Exists(Path.Combine(programData, "residue.txt")));
        Assert.Equal("reinstalled", File.ReadAllText(Path.Combine(appData, "new.txt")));
        Assert.True(File.Exists(Path.Combine(conflict.RestoredPath!, "residue.txt")));
        Assert.Equal(RepairTaskState.RolledBack, registry.FinalState);
        var restored = await _tasks.GetAsync(result.TaskId, CancellationToken.None);
        Assert.All(restored.Operations, operation => Assert.True(new RepairEvidenceInspector().Inspect(operation).IsConsistent));
        // After the restored file is edited, the inspector reports that operation as inconsistent,
        // so it compares the current content with the recorded evidence.
        File.WriteAllText(Path.Combine(programData, "residue.txt"), "edited");
        Assert.False(new RepairEvidenceInspector().Inspect(restored.Operations.Single(item => item.Target == programData)).IsConsistent);
        // Rollback added one import after the earlier export and delete.
        Assert.Equal(["export", "delete", "import"], _regExe.Requests.Select(request => request.Arguments[0]));
    }

    [Fact]
    public async Task DeleteIsRefusedWhenTheBackupNoLongerMatchesItsHash()
    {
        // The task must pass through Preparing and BackingUp before the backup and reach Executing
        // before the delete.
        var task = await _tasks.CreateAsync(new CreateRepairTaskRequest("SOLIDWORKS 2020 注册表清理"), CancellationToken.None);
        await _tasks.TransitionAsync(task.TaskId, RepairTaskState.Preparing, null, CancellationToken.None);
        await _tasks.TransitionAsync(task.TaskId, RepairTaskState.BackingUp, null, CancellationToken.None);
        var backup = await new RegistryBackupService(_tasks, _guard, _regExe, _storage, TimeProvider.System, NullLogger<RegistryBackupService>.Instance)
            .BackupAsync(task.TaskId, new RegistryBackupRequest(RegistryHiveTarget.CurrentUser, RegistryKey, RegistryViewTarget.Default, "SW-REG-HKCU-001", RiskLevel.High), CancellationToken.None);
        await _tasks.TransitionAsync(task.TaskId, RepairTaskState.Executing, null, CancellationToken.None);
        File.AppendAllText(backup.BackupPath, "\"changed\"=\"1\"\r\n", Encoding.Unicode);

        await Assert.ThrowsAsync<InvalidDataException>(() => new RegistryDeleteService(_tasks, _guard, _regExe, TimeProvider.System, NullLogger<RegistryDeleteService>.Instance)
            .DeleteBackedUpRootAsync(task.TaskId, new RegistryDeleteRequest(RegistryHiveTarget.CurrentUser, RegistryKey, RegistryViewTarget.Default, "SW-REG-HKCU-001", "2020"), CancellationToken.None));

        Assert.Equal(["export"], _regExe.Requests.Select(request => request.Arguments[0]));
        // Backups are written to <BackupRoot>\<TaskId>\Registry\<OperationId>.reg.
        Assert.Equal(Path.Combine(_storage.BackupRoot, task.TaskId, "Registry", backup.OperationId + ".reg"), backup.BackupPath);
    }

    /// <summary>
    /// Records every evidence directory, including those of refused runs, so Dispose can remove
    /// them.
    /// </summary>
    private async Task<ResidualExecutionResult> Execute(ResidualExecutionOrchestrator orchestrator, ResidualExecutionRequest request)
    {
        var result = await orchestrator.ExecuteAsync(request, null, CancellationToken.None);
        _evidence.Add(result.EvidenceDirectory);
        return result;
    }

    /// <summary>
    /// Creates the folder under the temporary root and writes marker.txt for a "SOLIDWORKS Data"
    /// folder, or residue.txt for any other, then returns the full path.
    /// </summary>
    private string CreateResidue(params string[] parts)
    {
        var path = Directory.CreateDirectory(_temp.Combine(parts)).FullName;
        File.WriteAllText(Path.Combine(path, parts[^1] == "SOLIDWORKS Data" ? "marker.txt" : "residue.txt"), "data");
        return path;
    }

    /// <summary>
    /// Stands in for reg.exe. For "export" it writes a UTF-16 .reg file to the path given as the
    /// third argument, with the HKCU prefix expanded to HKEY_CURRENT_USER. Every command returns
    /// exit code 0 with empty output.
    /// </summary>
    private static CommandExecutionResult ExportRegistry(CommandExecutionRequest request)
    {
        if (request.Arguments[0] == "export")
        {
            var root = request.Arguments[1].Replace("HKCU\\", "HKEY_CURRENT_USER\\", StringComparison.Ordinal);
            File.WriteAllText(request.Arguments[2], $"Windows Registry Editor Version 5.00\r\n\r\n[{root}]\r\n\"Units\"=\"millimeter\"\r\n", Encoding.Unicode);
        }

        return new CommandExecutionResult(0, string.Empty, string.Empty, false);
    }

    /// <summary>
    /// A SOLIDWORKS-related HKCU value with medium risk and scan-root evidence. The version
    /// argument sets DetectedVersion, which decides which target plan the key belongs to.
    /// </summary>
    private static RegistryItem Registry(string keyPath, string version) => new()
    {
        Hive = "HKCU",
        View = "Default",
        KeyPath = keyPath,
        ValueName = "Units",
        ValueType = "String",
        ValueData = "millimeter",
        DetectedVersion = version,
        IsSolidWorksRelated = true,
        RiskLevel = RiskLevel.Medium,
        Evidence = [@"明确的 SOLIDWORKS 注册表扫描根：HKCU\Software\SolidWorks"]
    };
}
