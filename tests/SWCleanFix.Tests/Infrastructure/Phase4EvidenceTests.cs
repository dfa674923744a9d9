/*
 * Checks the validator for a finished phase-four registry cleanup. A helper writes a complete
 * evidence folder (root plan, task manifest, pre- and post-scans, protected inventories, run log
 * and execution summary) and a matching set of .reg backups. It returns the SHA-256 of the summary
 * as it was written. The validator accepts that folder with the reviewed hash, then refuses it
 * once the summary file no longer has the same bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Residual;
using SWCleanFix.Infrastructure.DeepRepair;

namespace SWCleanFix.Tests.Infrastructure;

public sealed class Phase4EvidenceTests : IDisposable
{
    /// <summary>
    /// Enums are written as strings, which the evidence files share with the other JSON in these
    /// tests.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void CompleteEvidenceFolderIsAcceptedAndAChangedSummaryIsRefused()
    {
        var (evidence, backups, summaryHash) = WriteEvidence();
        var validator = new Phase4CompletionEvidenceValidator();

        // The request pairs the evidence and backup folders with the reviewed summary hash, the
        // target version and the machine name. "PC-01" also appears in the manifest description.
        var accepted = validator.Validate(new Phase4CompletionEvidenceRequest(evidence, backups, summaryHash, "2020", "PC-01"));
        // One appended space leaves the JSON meaning unchanged but changes the bytes. The refusal
        // shows that the hash check covers the raw file, not the parsed content.
        File.AppendAllText(Path.Combine(evidence, "execution-summary.json"), " ");
        var refused = validator.Validate(new Phase4CompletionEvidenceRequest(evidence, backups, summaryHash, "2020", "PC-01"));

        Assert.True(accepted.IsValid, string.Join("；", accepted.Blockers));
        // Four roots are declared but three backups are counted, matching the backups the helper
        // wrote for the plan's ExecutionRoots, so one declared root is not an execution root.
        Assert.Equal(3, accepted.Backups.Count);
        // These hold because the post-scan lists no roots and the before and after inventories are
        // identical.
        Assert.True(accepted.TargetRootsAbsent && accepted.ProtectedInventoryUnchanged);
        Assert.False(refused.IsValid);
        Assert.Contains("阶段四执行摘要 SHA256 与已审阅值不匹配。", refused.Blockers);
    }

    private (string Evidence, string Backups, string SummaryHash) WriteEvidence()
    {
        // One fixed task ID ties together the backup folder, the manifest, the summary and each
        // delete record.
        const string taskId = "20260101-080000-ABCD";
        var evidence = Directory.CreateDirectory(_temp.Combine("evidence")).FullName;
        // Creating <temp>\<taskId>\Registry and taking its parent's parent gives the backup root,
        // which has the layout <root>\<taskId>\Registry.
        var backups = Directory.CreateDirectory(_temp.Combine(taskId, "Registry")).Parent!.FullName;
        // Fills in the fixed rule ID, the order 1 and an evidence tag built from the key path
        // length, so the roots differ only by hive, view, path, disposition and the sensitive
        // flag.
        RegistryResidualRoot Root(RegistryHiveTarget hive, RegistryViewTarget view, string keyPath, ResidualPlanDisposition disposition, bool sensitive) =>
            new(hive, view, keyPath, "SW-REG-HKCU-001", disposition, sensitive, 1, ["P4-" + keyPath.Length], "测试根树");
        var rootPlan = new RegistryResidualRootPlan("2020", ResidualPlanStatus.Ready, [],
        [
            Root(RegistryHiveTarget.CurrentUser, RegistryViewTarget.Default, @"Software\SolidWorks\IM\2020", ResidualPlanDisposition.Quarantine, false),
            Root(RegistryHiveTarget.CurrentUser, RegistryViewTarget.Default, @"Software\SolidWorks\SOLIDWORKS 2020", ResidualPlanDisposition.Quarantine, false),
            Root(RegistryHiveTarget.CurrentUser, RegistryViewTarget.Default, @"Software\SolidWorks\Licenses\Subscription\2020", ResidualPlanDisposition.Preserve, true),
            Root(RegistryHiveTarget.LocalMachine, RegistryViewTarget.Registry64, @"SOFTWARE\SolidWorks\SolidWorks 2020", ResidualPlanDisposition.Quarantine, false)
        ]);

        var backupResults = new List<RegistryBackupResult>();
        var manifest = new RepairTaskManifest
        {
            TaskId = taskId,
            Description = "P4-DEFER-001 SOLIDWORKS 2020 registry cleanup on PC-01",
            State = RepairTaskState.Completed
        };
        // For each execution root, writes a UTF-16 .reg export containing the key and a child key
        // and hashes the file bytes. It then records the same hash in both the backup result and a
        // successful manifest operation marked targetDeleted, so the files, the manifest and the
        // summary agree.
        foreach (var (root, index) in rootPlan.ExecutionRoots.Select((root, index) => (root, index)))
        {
            var operationId = $"OP{index}";
            var hive = root.Hive == RegistryHiveTarget.CurrentUser ? "HKEY_CURRENT_USER" : "HKEY_LOCAL_MACHINE";
            var path = Path.Combine(backups, "Registry", operationId + ".reg");
            File.WriteAllText(path, $"Windows Registry Editor Version 5.00\r\n\r\n[{hive}\\{root.KeyPath}]\r\n\"Value\"=\"1\"\r\n\r\n[{hive}\\{root.KeyPath}\\Child]\r\n", Encoding.Unicode);
            // The hash is taken over the bytes as written, including the byte-order mark that
            // Encoding.Unicode adds.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            backupResults.Add(new RegistryBackupResult(taskId, operationId, root.RegistryPath, path, new FileInfo(path).Length, hash));
            manifest.Operations.Add(new RepairOperationRecord
            {
                OperationId = operationId,
                OperationType = RepairOperationType.RegistryBackup,
                Target = root.RegistryPath,
                Result = RepairOperationResult.Success,
                RollbackSupported = true,
                RollbackStatus = RepairRollbackStatus.NotStarted,
                Metadata = new() { ["sha256"] = hash, ["targetDeleted"] = bool.TrueString }
            });
        }

        Write(evidence, "execution-root-plan.json", rootPlan);
        Write(evidence, "repair-task-manifest.json", manifest);
        // The pre-scan contains every execution root and the post-scan contains none, which is the
        // evidence that the target roots are gone.
        Write(evidence, "execution-pre-scan.json", Scan(rootPlan.ExecutionRoots));
        Write(evidence, "execution-post-scan.json", Scan([]));
        Write(evidence, "protected-inventory-before.json", new[] { new ProtectedInventoryEntry("ProtectedData", "/sw/SOLIDWORKS Data", "Toolbox") });
        Write(evidence, "protected-inventory-after.json", new[] { new ProtectedInventoryEntry("ProtectedData", "/sw/SOLIDWORKS Data", "Toolbox") });
        // Thirteen tab-separated lines, CHECK-01 to CHECK-13, all PASS, matching the thirteen
        // passed Checks in the summary.
        File.WriteAllLines(Path.Combine(evidence, "run.log"), Enumerable.Range(1, 13).Select(index => $"CHECK-{index:00}\tPASS\t通过"));
        // The summary ties itself to the plan through RootPlanFingerprint, computed from the same
        // plan written above, and carries the same backup results and one delete per backup.
        Write(evidence, "execution-summary.json", new
        {
            TaskId = taskId,
            RootsAbsent = true,
            ProtectedInventoryUnchanged = true,
            AutomaticRollbackSucceeded = false,
            BatchId = "P4-DEFER-001-REGISTRY-EXECUTE",
            Status = "Passed",
            TargetVersion = "2020",
            RootPlanFingerprint = RegistryResidualRootPlanFingerprint.Compute(rootPlan),
            Backups = backupResults,
            Deletes = backupResults.Select(item => new RegistryDeleteResult(taskId, item.OperationId, item.RegistryPath, true, DateTimeOffset.UtcNow)),
            Blockers = Array.Empty<string>(),
            Checks = Enumerable.Range(1, 13).Select(_ => new { Passed = true })
        });
        // The reviewed hash is read back from the summary file on disk, so it matches exactly the
        // bytes the validator will read.
        return (evidence, backups, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(evidence, "execution-summary.json")))));
    }

    /// <summary>
    /// A scan with administrator rights, eight successful modules and one registry item per given
    /// root, with hives mapped to HKCU or HKLM.
    /// </summary>
    private static ScanResult Scan(IEnumerable<RegistryResidualRoot> presentRoots) => new()
    {
        System = new SystemSnapshot { IsAdministrator = true },
        Modules = [.. new[] { "系统环境", "已安装产品", "Windows Installer", "程序目录", "注册表", "后台进程", "系统服务", "Toolbox 与用户数据" }
            .Select(name => new ScanModuleSummary { ModuleName = name, Status = ModuleExecutionStatus.Success })],
        RegistryItems = [.. presentRoots.Select(root => new RegistryItem
        {
            Hive = root.Hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM",
            View = root.View.ToString(),
            KeyPath = root.KeyPath
        })]
    };

    private static void Write<T>(string directory, string name, T value) =>
        File.WriteAllText(Path.Combine(directory, name), JsonSerializer.Serialize(value, Json));
}
