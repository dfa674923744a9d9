/*
 * Runs an approved residual cleanup plan end to end, keeping evidence in a per-run folder under
 * the common application data directory. The request first passes static gates: administrator
 * rights, rule health, a Ready plan, a matching fingerprint and an exact confirmation phrase. A
 * fresh scan is then rebuilt into a snapshot whose fingerprint must still match. Only after that
 * is a repair task created. Every registry root is backed up before any is deleted, then file
 * targets are quarantined. A final rescan feeds the report, and the task ends Completed or
 * CompletedWithWarnings, or Failed for the handled exception types.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Residual;

namespace SWCleanFix.Infrastructure.Repair;

public sealed class ResidualExecutionOrchestrator : IResidualExecutionOrchestrator
{
    /// <summary>
    /// Indented output with enums written as names, shared by every evidence JSON file written
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly IRepairTaskManager _taskManager;
    private readonly IFileQuarantineService _fileQuarantine;
    private readonly IRegistryBackupService _registryBackup;
    private readonly IRegistryDeleteService _registryDelete;
    private readonly IScanCoordinator _scanCoordinator;
    private readonly ResidualPlanFactory _planFactory;
    private readonly RegistryResidualRootPlanBuilder _registryPlanBuilder;
    private readonly ResidualExecutionReportBuilder _reportBuilder;

    public ResidualExecutionOrchestrator(
        IRepairRuntimeGuard runtimeGuard,
        IRepairTaskManager taskManager,
        IFileQuarantineService fileQuarantine,
        IRegistryBackupService registryBackup,
        IRegistryDeleteService registryDelete,
        IScanCoordinator scanCoordinator,
        ResidualPlanFactory planFactory,
        RegistryResidualRootPlanBuilder registryPlanBuilder,
        ResidualExecutionReportBuilder reportBuilder)
    {
        _runtimeGuard = runtimeGuard;
        _taskManager = taskManager;
        _fileQuarantine = fileQuarantine;
        _registryBackup = registryBackup;
        _registryDelete = registryDelete;
        _scanCoordinator = scanCoordinator;
        _planFactory = planFactory;
        _registryPlanBuilder = registryPlanBuilder;
        _reportBuilder = reportBuilder;
    }

    public async Task<ResidualExecutionResult> ExecuteAsync(
        ResidualExecutionRequest request,
        IProgress<ResidualExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The prefix plus local timestamp and hyphen make 25 characters, and the N-format GUID
        // adds 32 for 57 in total. Slicing to 41 keeps the timestamp and the first 16 hex digits
        // of the GUID.
        var runId = $"RESIDUAL-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..41];
        var evidenceDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SWCleanFix", "Reports", "ResidualExecutions", runId);
        // The approved snapshot is written before any check, so even a blocked run leaves a folder
        // showing what was submitted.
        Directory.CreateDirectory(evidenceDirectory);
        await WriteJsonAsync(Path.Combine(evidenceDirectory, "approved-plan.json"), request.Snapshot, cancellationToken);
        // The returned list is mutable; the rescan check and the empty-plan check below append to
        // it.
        var blockers = ValidateStaticRequest(request);
        ScanResult? beforeScan = null;
        ResidualPlanSnapshot? currentSnapshot = null;
        // The rescan runs only when the static gates pass. Its snapshot is rebuilt for the
        // approved target version and fingerprinted again, so any change on the machine since
        // approval blocks execution.
        if (blockers.Count == 0)
        {
            beforeScan = await _scanCoordinator.ScanAsync(null, cancellationToken);
            currentSnapshot = _planFactory.Create(beforeScan, request.Snapshot.Plan.TargetVersion);
            if (!string.Equals(
                ResidualPlanFingerprint.Compute(currentSnapshot),
                request.ApprovedPlanFingerprint,
                StringComparison.OrdinalIgnoreCase))
            {
                blockers.Add("当前扫描与已确认计划不一致；必须重新生成并确认计划。");
            }
        }
        // A blocked run writes blocked.json with every reason and returns without a task id or
        // report.
        if (blockers.Count > 0 || beforeScan is null || currentSnapshot is null)
        {
            await WriteJsonAsync(Path.Combine(evidenceDirectory, "blocked.json"), new { Status = "Blocked", Blockers = blockers }, cancellationToken);
            return new ResidualExecutionResult(null, evidenceDirectory, null, blockers);
        }

        // The registry builder is called only when some candidate is a registry key; otherwise an
        // empty Ready plan stands in, so the root list below comes out empty.
        var registryPlan = currentSnapshot.Candidates.Any(item => item.Kind == ResidualTargetKind.RegistryKey)
            ? _registryPlanBuilder.Build(currentSnapshot, currentSnapshot.Plan.TargetVersion)
            : new RegistryResidualRootPlan(
                currentSnapshot.Plan.TargetVersion,
                ResidualPlanStatus.Ready,
                Array.Empty<string>(),
                Array.Empty<RegistryResidualRoot>());
        // Only default-selected File or Directory items whose disposition is Quarantine or Clean
        // are executed. Preserve items and unselected items keep their initial Protected or
        // Skipped result.
        var fileItems = currentSnapshot.Plan.Items
            .Where(item => item.SelectedByDefault
                && item.Kind is ResidualTargetKind.File or ResidualTargetKind.Directory
                && item.Disposition is ResidualPlanDisposition.Quarantine or ResidualPlanDisposition.Clean)
            .ToArray();
        // A registry plan that is not Ready contributes no roots. Its blocking reasons are
        // reported only when nothing at all is executable.
        var registryRoots = registryPlan.Status == ResidualPlanStatus.Ready
            ? registryPlan.ExecutionRoots.ToArray()
            : Array.Empty<RegistryResidualRoot>();
        if (fileItems.Length == 0 && registryRoots.Length == 0)
        {
            blockers.AddRange(registryPlan.BlockingReasons);
            blockers.Add("计划中没有通过全部安全门禁、可备份且可回滚的残留项。");
            await WriteJsonAsync(Path.Combine(evidenceDirectory, "blocked.json"), new { Status = "Blocked", Blockers = blockers }, cancellationToken);
            return new ResidualExecutionResult(null, evidenceDirectory, null, blockers);
        }

        // The task exists only once every gate has passed, so blocked runs never create one.
        var task = await _taskManager.CreateAsync(new CreateRepairTaskRequest(
            $"SOLIDWORKS {currentSnapshot.Plan.TargetVersion} 残留隔离与注册表备份清理"), cancellationToken);
        // Each plan item starts with a result; executed items overwrite theirs by candidate id.
        var results = CreateInitialResults(currentSnapshot.Plan);
        // Backups are keyed by registry path, ignoring case, so the delete loop can look up the
        // backup path to report.
        var registryBackups = new Dictionary<string, RegistryBackupResult>(StringComparer.OrdinalIgnoreCase);
        // Progress counts one step per registry root and one per file item. For example, 2 roots
        // and 3 files give 5.
        var total = fileItems.Length + registryRoots.Length;
        var completed = 0;
        // Only steps after task creation are inside this block. Failures in the earlier scan or
        // plan building propagate without a task.
        try
        {
            await _taskManager.TransitionAsync(task.TaskId, RepairTaskState.Preparing,
                "执行前二次扫描和计划指纹已通过。", cancellationToken);
            await _taskManager.TransitionAsync(task.TaskId, RepairTaskState.BackingUp,
                "开始创建可验证备份。", cancellationToken);
            // All backups finish before the first delete, so a backup failure throws before any
            // key is removed.
            foreach (var root in registryRoots)
            {
                var backup = await _registryBackup.BackupAsync(task.TaskId, new RegistryBackupRequest(
                    root.Hive, root.KeyPath, root.View, root.RuleId, RiskLevel.High), cancellationToken);
                registryBackups[root.RegistryPath] = backup;
            }
            await _taskManager.TransitionAsync(task.TaskId, RepairTaskState.Executing,
                "全部前置注册表备份验证通过。", cancellationToken);

            // Cancellation is checked before each delete, never in the middle of one.
            foreach (var root in registryRoots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var delete = await _registryDelete.DeleteBackedUpRootAsync(task.TaskId, new RegistryDeleteRequest(
                    root.Hive, root.KeyPath, root.View, root.RuleId, currentSnapshot.Plan.TargetVersion), cancellationToken);
                var backup = registryBackups[root.RegistryPath];
                // A single root can cover several candidates. Each one receives the same delete
                // operation id and backup path.
                foreach (var candidateId in root.CandidateIds)
                {
                    ReplaceResult(results, candidateId, ResidualExecutionOutcome.Succeeded, delete.OperationId,
                        backup.BackupPath, true, "注册表根树已备份、校验并删除；支持回滚。");
                }
                progress?.Report(new ResidualExecutionProgress(++completed, total, $"已处理注册表：{root.RegistryPath}"));
            }

            // Candidate ids must be unique ignoring case, because ToDictionary throws on
            // duplicates. The lookup below throws if a file item names an unknown candidate.
            var candidates = currentSnapshot.Candidates.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var item in fileItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = candidates[item.CandidateId];
                // The final argument is true for any classification other than ConfirmedOrphan.
                var quarantine = await _fileQuarantine.QuarantineAsync(task.TaskId, new FileQuarantineRequest(
                    candidate.Target,
                    candidate.RuleId,
                    item.Reason,
                    "SOLIDWORKS",
                    currentSnapshot.Plan.TargetVersion,
                    candidate.RiskLevel,
                    candidate.IsProtectedData,
                    candidate.IsSharedComponent,
                    candidate.IsOtherDassaultSoftware,
                    item.Classification != OrphanClassification.ConfirmedOrphan), cancellationToken);
                ReplaceResult(results, item.CandidateId, ResidualExecutionOutcome.Succeeded, quarantine.OperationId,
                    quarantine.QuarantinePath, true, "目标已移入隔离区；未永久删除，支持回滚。");
                progress?.Report(new ResidualExecutionProgress(++completed, total, $"已隔离：{item.Target}"));
            }

            // The after scan supplies the second protected inventory and the reboot flag. Both
            // inventories go to the report builder.
            var afterScan = await _scanCoordinator.ScanAsync(null, cancellationToken);
            var report = _reportBuilder.Build(new ResidualExecutionReportRequest
            {
                RunId = runId,
                TargetVersion = currentSnapshot.Plan.TargetVersion,
                Plan = currentSnapshot.Plan,
                Results = results,
                ProtectedInventoryBefore = ProtectedInventory(beforeScan),
                ProtectedInventoryAfter = ProtectedInventory(afterScan),
                RescanCompleted = true,
                RebootRequired = afterScan.System.RebootRequired,
            });
            await WriteJsonAsync(Path.Combine(evidenceDirectory, "residual-execution-report.json"), report, cancellationToken);
            // Only a Passed report completes the task cleanly; any other status completes it with
            // warnings.
            var terminalState = report.Status == ResidualExecutionReportStatus.Passed
                ? RepairTaskState.Completed
                : RepairTaskState.CompletedWithWarnings;
            await _taskManager.TransitionAsync(task.TaskId, terminalState, $"执行后复扫：{report.Status}", cancellationToken);
            return new ResidualExecutionResult(task.TaskId, evidenceDirectory, report, Array.Empty<string>());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or OperationCanceledException)
        {
            var current = await _taskManager.GetAsync(task.TaskId, CancellationToken.None);
            if (current is not null && current.State is not (RepairTaskState.Failed
                or RepairTaskState.RolledBack))
            {
                try
                {
                    await _taskManager.TransitionAsync(task.TaskId, RepairTaskState.Failed, exception.Message,
                        CancellationToken.None);
                }
                catch (InvalidOperationException)
                {
                }
            }
            await File.WriteAllTextAsync(Path.Combine(evidenceDirectory, "execution-error.txt"), exception.ToString(),
                new UTF8Encoding(false), CancellationToken.None);
            // Cancellation is rethrown after the evidence is saved. Other handled errors come back
            // as a result carrying the message.
            if (exception is OperationCanceledException)
            {
                throw;
            }
            return new ResidualExecutionResult(task.TaskId, evidenceDirectory, null, [exception.Message]);
        }
    }

    /// <summary>
    /// Every gate is evaluated, so the caller sees all failing reasons at once. The fingerprint is
    /// recomputed from the submitted snapshot itself, so an edited snapshot no longer matches the
    /// approved value.
    /// </summary>
    private List<string> ValidateStaticRequest(ResidualExecutionRequest request)
    {
        var blockers = new List<string>();
        var currentFingerprint = ResidualPlanFingerprint.Compute(request.Snapshot);
        var expectedPhrase = RequiredConfirmation(request.Snapshot);
        if (!_runtimeGuard.IsAdministrator)
        {
            blockers.Add("必须以管理员身份运行。");
        }
        if (!_runtimeGuard.RulesHealthy)
        {
            blockers.Add("规则库未通过完整性校验。");
        }
        if (request.Snapshot.Plan.Status != ResidualPlanStatus.Ready)
        {
            blockers.Add("残留计划不是 Ready 状态。");
        }
        if (!string.Equals(currentFingerprint, request.ApprovedPlanFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            blockers.Add("确认的计划指纹不一致。");
        }
        // The phrase comparison is ordinal and case-sensitive, unlike the fingerprint comparisons.
        if (!string.Equals(request.ConfirmationText, expectedPhrase, StringComparison.Ordinal))
        {
            blockers.Add("确认短语必须完整等于：" + expectedPhrase);
        }
        return blockers;
    }

    /// <summary>
    /// The phrase joins a fixed prefix, the target version and the first 12 fingerprint characters
    /// with single spaces. It is public so the same text can be shown to the user. A fingerprint
    /// shorter than 12 characters would make the slice throw.
    /// </summary>
    public static string RequiredConfirmation(ResidualPlanSnapshot snapshot)
    {
        return "CLEAN SOLIDWORKS " + snapshot.Plan.TargetVersion + " " +
            ResidualPlanFingerprint.Compute(snapshot)[..12];
    }

    /// <summary>
    /// Items with a Preserve disposition start as Protected; every other item starts as Skipped
    /// with no operation id or backup evidence.
    /// </summary>
    private static List<ResidualExecutionItemResult> CreateInitialResults(ResidualRepairPlan plan)
    {
        return plan.Items.Select(item => new ResidualExecutionItemResult(
            item.CandidateId,
            item.RuleId,
            item.DisplayName,
            item.Target,
            item.Kind,
            item.Classification,
            item.Disposition,
            item.SelectedByDefault,
            item.Disposition == ResidualPlanDisposition.Preserve
                ? ResidualExecutionOutcome.Protected
                : ResidualExecutionOutcome.Skipped,
            null,
            null,
            item.RollbackSupported,
            item.Disposition == ResidualPlanDisposition.Preserve ? "保护项未执行。" : "未进入安全执行集合。")).ToList();
    }

    /// <summary>
    /// The first entry whose id matches, ignoring case, is replaced by a copy with the new outcome
    /// and Selected set to true. An unknown id throws InvalidDataException, which ExecuteAsync
    /// handles by failing the task.
    /// </summary>
    private static void ReplaceResult(
        List<ResidualExecutionItemResult> results,
        string candidateId,
        ResidualExecutionOutcome outcome,
        string operationId,
        string backupEvidence,
        bool rollbackSupported,
        string detail)
    {
        var index = results.FindIndex(item =>
            string.Equals(item.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new InvalidDataException($"执行结果找不到计划项 {candidateId}。");
        }
        results[index] = results[index] with
        {
            Selected = true,
            Outcome = outcome,
            OperationId = operationId,
            BackupEvidence = backupEvidence,
            RollbackSupported = rollbackSupported,
            Detail = detail,
        };
    }

    /// <summary>
    /// Protected data entries are labelled with version and data type. Products are included only
    /// if protected or shared, keyed by product code or by Id when the code is null.
    /// </summary>
    private static IReadOnlyList<ProtectedInventoryEntry> ProtectedInventory(ScanResult scan)
    {
        var items = new List<ProtectedInventoryEntry>();
        items.AddRange(scan.ProtectedData.Select(item => new ProtectedInventoryEntry(
            "ProtectedData", item.FullPath, item.DetectedVersion + "|" + item.DataType)));
        items.AddRange(scan.Products.Where(item => item.IsProtected || item.IsSharedComponent).Select(item => new ProtectedInventoryEntry(
            "ProtectedProduct", item.ProductCode ?? item.Id, $"{item.DisplayName}|{item.DisplayVersion}|{item.State}")));
        return items;
    }

    /// <summary>
    /// Files are written as UTF-8 without a byte order mark and overwrite any existing file.
    /// </summary>
    private static Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        return File.WriteAllTextAsync(
            path,
            JsonSerializer.Serialize(value, JsonOptions),
            new UTF8Encoding(false),
            cancellationToken);
    }
}
