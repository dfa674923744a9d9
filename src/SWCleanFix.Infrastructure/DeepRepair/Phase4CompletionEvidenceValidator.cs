/*
 * Checks a directory of phase-four execution evidence against a reviewed summary hash and a target
 * version, and gathers readable blocker messages instead of stopping at the first problem.
 * Validate checks the inputs and required files first. It then hashes and parses the summary and
 * cross-checks it against the root plan, the protected inventory snapshots, the pre- and
 * post-scans, the task manifest, the external .reg backups and the run log. The local Result
 * function builds the outcome from whatever state exists at that moment, so an early return or a
 * caught exception still yields partial fields and an evidence fingerprint.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Residual;
using SWCleanFix.Infrastructure.Repair;
using System.Collections.Generic;

namespace SWCleanFix.Infrastructure.DeepRepair;

/// <summary>
/// IsValid is true only when no blockers remain. EvidenceFingerprint is an uppercase SHA-256 hex
/// digest over the target version, task id, summary hash, both fingerprints, both flags and the
/// sorted backup paths with their hashes.
/// </summary>
public sealed record Phase4CompletionEvidenceValidation(
    bool IsValid,
    string TargetVersion,
    string TaskId,
    string SummarySha256,
    string RootPlanFingerprint,
    string ProtectedInventoryFingerprint,
    string EvidenceFingerprint,
    bool ProtectedInventoryUnchanged,
    bool TargetRootsAbsent,
    IReadOnlyList<ProtectedInventoryEntry> ProtectedInventory,
    IReadOnlyList<Phase4CompletionBackupEvidence> Backups,
    IReadOnlyList<string> Blockers);

/// <summary>
/// Holds no instance state; each Validate call works only from its request and the files it reads.
/// </summary>
public sealed class Phase4CompletionEvidenceValidator
{
    /// <summary>
    /// The summary's BatchId must equal this value exactly, case included.
    /// </summary>
    private const string BatchId = "P4-DEFER-001-REGISTRY-EXECUTE";

    /// <summary>
    /// All eight files must sit directly in the evidence directory. If any is missing, Validate
    /// returns before parsing anything.
    /// </summary>
    private static readonly string[] RequiredFiles =
    [
        "execution-summary.json", "execution-root-plan.json", "execution-pre-scan.json", "execution-post-scan.json",
        "protected-inventory-before.json", "protected-inventory-after.json", "repair-task-manifest.json", "run.log"
    ];

    public Phase4CompletionEvidenceValidation Validate(Phase4CompletionEvidenceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // These locals start at defaults so Result can run at any point. For example, when files
        // are missing, summaryHash stays empty and taskId stays null in the result.
        var blockers = new List<string>();
        var backups = new List<Phase4CompletionBackupEvidence>();
        var summaryHash = string.Empty;
        string? taskId = null;
        string? rootFingerprint = null;
        var protectedUnchanged = false;
        var protectedFingerprint = string.Empty;
        var protectedInventory = Array.Empty<ProtectedInventoryEntry>();
        var rootsAbsent = false;
        try
        {
            // A bad path throws ArgumentException, and a missing directory throws
            // DirectoryNotFoundException, which is an IOException. The catch below turns both into
            // a blocker.
            var evidence = RequireAbsoluteDirectory(request.EvidenceDirectory, "阶段四执行证据目录");
            var backupDirectory = RequireAbsoluteDirectory(request.ExternalBackupDirectory, "阶段四外部备份目录");
            if (!IsSha256(request.ExpectedSummarySha256)) blockers.Add("预期执行摘要 SHA256 格式无效。");
            if (string.IsNullOrWhiteSpace(request.TargetVersion)) blockers.Add("目标版本不能为空。");
            if (string.IsNullOrWhiteSpace(request.CurrentMachineName)) blockers.Add("当前计算机名不能为空。");
            foreach (var fileName in RequiredFiles.Where(fileName => !File.Exists(Path.Combine(evidence, fileName))))
                blockers.Add("阶段四执行证据缺少文件：" + fileName);
            // Stopping here keeps the later reads from failing on files already known to be
            // absent.
            if (blockers.Count > 0) return Result();

            var summaryPath = Path.Combine(evidence, "execution-summary.json");
            // The hash covers the raw file bytes. FixedHashEquals compares decoded bytes, so an
            // expected value in lowercase hex still matches.
            summaryHash = HashFile(summaryPath);
            if (!FixedHashEquals(summaryHash, request.ExpectedSummarySha256))
                blockers.Add("阶段四执行摘要 SHA256 与已审阅值不匹配。");
            // The summary is parsed even after a hash mismatch, so the remaining checks still
            // report their own blockers.
            var summary = ReadJson<ExecutionSummaryDto>(summaryPath);
            // These are captured for Result. protectedUnchanged and rootsAbsent are later
            // overwritten with values recomputed from the inventories and the post-scan.
            taskId = summary.TaskId;
            rootFingerprint = summary.RootPlanFingerprint;
            protectedUnchanged = summary.ProtectedInventoryUnchanged;
            rootsAbsent = summary.RootsAbsent;
            if (!string.Equals(summary.BatchId, BatchId, StringComparison.Ordinal)) blockers.Add("执行摘要不是 P4-DEFER-001 注册表执行批次。");
            if (!string.Equals(summary.Status, "Passed", StringComparison.Ordinal)) blockers.Add("阶段四执行摘要状态不是 Passed。");
            if (!string.Equals(summary.TargetVersion, request.TargetVersion, StringComparison.OrdinalIgnoreCase))
                blockers.Add("阶段四证据目标版本与本次验证目标不一致。");
            if (string.IsNullOrWhiteSpace(taskId)) blockers.Add("阶段四执行摘要缺少任务编号。");
            if (!summary.RootsAbsent) blockers.Add("阶段四执行摘要未确认目标根树全部清除。");
            if (!summary.ProtectedInventoryUnchanged) blockers.Add("阶段四执行摘要未确认保护清单一致。");
            if (summary.AutomaticRollbackSucceeded) blockers.Add("阶段四任务曾进入自动回滚，不能作为完成证据。");
            if (summary.Blockers.Count > 0) blockers.Add("阶段四执行摘要仍包含阻止或失败项。");
            // Exactly 13 checks must exist and all must pass. Twelve passing checks, or fourteen,
            // both fail.
            if (summary.Checks.Count != 13 || summary.Checks.Any(item => !item.Passed))
                blockers.Add("阶段四执行检查不是完整的 13/13 通过。");
            if (summary.Backups.Count != 3 || summary.Deletes.Count != 3 || summary.Deletes.Any(item => !item.Deleted))
                blockers.Add("阶段四执行摘要不是三份备份和三项成功删除。");

            var rootPlan = ReadJson<RegistryResidualRootPlan>(Path.Combine(evidence, "execution-root-plan.json"));
            // The plan's fingerprint is recomputed rather than trusted. A summary value that is
            // not 64 hex characters never matches.
            if (!FixedHashEquals(RegistryResidualRootPlanFingerprint.Compute(rootPlan), summary.RootPlanFingerprint))
                blockers.Add("阶段四根树计划指纹与执行摘要不匹配。");
            // The plan must have four roots and three execution roots, and exactly one root must
            // be both sensitive and marked Preserve.
            if (!string.Equals(rootPlan.TargetVersion, request.TargetVersion, StringComparison.OrdinalIgnoreCase) || rootPlan.Status != ResidualPlanStatus.Ready
                || rootPlan.Roots.Count != 4 || rootPlan.ExecutionRoots.Count != 3
                || rootPlan.Roots.Count(item => item.IsSensitive && item.Disposition == ResidualPlanDisposition.Preserve) != 1)
                blockers.Add("阶段四根树计划不是四棵根树、三棵执行和一棵敏感保护树。");
            if (rootPlan.ExecutionRoots.Any(item => !RegistryResidualRootPlanBuilder.IsApprovedExecutionRoot(request.TargetVersion, item.Hive, item.View, item.KeyPath)))
                blockers.Add("阶段四根树计划包含未批准的执行目标。");

            var inventoryBefore = ReadJson<List<ProtectedInventoryEntry>>(Path.Combine(evidence, "protected-inventory-before.json"));
            var inventoryAfter = ReadJson<List<ProtectedInventoryEntry>>(Path.Combine(evidence, "protected-inventory-after.json"));
            protectedUnchanged = ProtectedInventoriesEqual(inventoryBefore, inventoryAfter);
            // The result reports the after snapshot in sorted order, and the fingerprint is
            // computed from that same snapshot.
            protectedInventory = Normalize(inventoryAfter);
            protectedFingerprint = ComputeProtectedInventoryFingerprint(inventoryAfter);
            if (!protectedUnchanged) blockers.Add("阶段四保护清单前后内容不一致。");
            if (!FixedHashEquals(HashFile(Path.Combine(evidence, "protected-inventory-before.json")), HashFile(Path.Combine(evidence, "protected-inventory-after.json"))))
                blockers.Add("阶段四保护清单文件 SHA256 前后不一致。");

            var preScan = ReadJson<ScanResult>(Path.Combine(evidence, "execution-pre-scan.json"));
            var postScan = ReadJson<ScanResult>(Path.Combine(evidence, "execution-post-scan.json"));
            // Only the pre-scan must show administrator rights and no pending reboot. Both scans
            // must have every critical module succeeded.
            if (!preScan.System.IsAdministrator || preScan.System.RebootRequired || !CriticalModulesComplete(preScan) || !CriticalModulesComplete(postScan))
                blockers.Add("阶段四执行前后系统或关键扫描模块证据不完整。");
            if (rootPlan.ExecutionRoots.Any(root => !RootPresent(preScan, root))) blockers.Add("阶段四执行前扫描没有包含全部计划目标根树。");
            // This replaces the summary's claim with what the post-scan actually shows.
            rootsAbsent = rootPlan.ExecutionRoots.All(root => !RootPresent(postScan, root));
            if (!rootsAbsent) blockers.Add("阶段四执行后扫描仍存在目标根树。");
            if (!TargetProductsAbsent(preScan, request.TargetVersion) || !TargetProductsAbsent(postScan, request.TargetVersion))
                blockers.Add("阶段四执行前后仍存在目标版本产品或 MSI 记录。");
            // Blocking processes and services are checked in the pre-scan only.
            if (BlockingProcesses(preScan, request.TargetVersion) > 0 || BlockingServices(preScan, request.TargetVersion) > 0)
                blockers.Add("阶段四执行前扫描仍存在目标版本或归属不明的阻塞进程/服务。");

            var manifest = ReadJson<RepairTaskManifest>(Path.Combine(evidence, "repair-task-manifest.json"));
            // This string ties the manifest to this machine and version. The comparison is
            // ordinal, so a machine name that differs only in case fails.
            var expectedDescription = "P4-DEFER-001 SOLIDWORKS " + request.TargetVersion + " registry cleanup on " + request.CurrentMachineName;
            if (!string.Equals(manifest.TaskId, taskId, StringComparison.Ordinal) || manifest.State != RepairTaskState.Completed
                || !string.Equals(manifest.Description, expectedDescription, StringComparison.Ordinal))
                blockers.Add("阶段四任务清单的任务、机器或完成状态不匹配。");
            if (manifest.Operations.Count != 3) blockers.Add("阶段四任务清单操作数不是 3。");
            // The last segment of the backup directory must equal the task id, ignoring case. A
            // null taskId never matches.
            if (!string.Equals(new DirectoryInfo(backupDirectory).Name, taskId, StringComparison.OrdinalIgnoreCase))
                blockers.Add("外部备份目录名与阶段四任务编号不一致。");
            // If a list holds two matching entries, SingleOrDefault throws
            // InvalidOperationException. The outer catch then ends validation with one
            // read-failure blocker.
            foreach (var root in rootPlan.ExecutionRoots)
            {
                var registryPath = root.RegistryPath;
                var backup = summary.Backups.SingleOrDefault(item => string.Equals(item.RegistryPath, registryPath, StringComparison.OrdinalIgnoreCase));
                var delete = summary.Deletes.SingleOrDefault(item => string.Equals(item.RegistryPath, registryPath, StringComparison.OrdinalIgnoreCase));
                var operation = manifest.Operations.SingleOrDefault(item => item.OperationType == RepairOperationType.RegistryBackup && string.Equals(item.Target, registryPath, StringComparison.OrdinalIgnoreCase));
                // A root with any piece of evidence missing adds no backup evidence and skips its
                // file checks.
                if (backup == null || delete == null || operation == null)
                {
                    blockers.Add("目标根树缺少唯一备份、删除或任务操作证据：" + registryPath);
                    continue;
                }
                // The delete, the backup and the manifest operation must share one OperationId.
                // The metadata must also hold targetDeleted equal to "True" in any case, and must
                // have no deleteFailed key.
                if (!delete.Deleted || delete.OperationId != backup.OperationId || operation.OperationId != backup.OperationId
                    || operation.Result != RepairOperationResult.Success || !operation.RollbackSupported
                    || operation.RollbackStatus != RepairRollbackStatus.NotStarted
                    || !string.Equals(operation.Metadata.GetValueOrDefault("targetDeleted"), bool.TrueString, StringComparison.OrdinalIgnoreCase)
                    || operation.Metadata.ContainsKey("deleteFailed"))
                    blockers.Add("目标根树任务操作没有同时满足成功删除和可回滚要求：" + registryPath);
                // The backup file is located as Registry/<OperationId>.reg under the external
                // backup directory.
                var path = Path.Combine(backupDirectory, "Registry", backup.OperationId + ".reg");
                if (!File.Exists(path))
                {
                    blockers.Add("外部备份缺失：" + backup.OperationId + ".reg");
                    continue;
                }
                var info = new FileInfo(path);
                var actualHash = HashFile(path);
                // The size must match the summary, and the actual hash must match both the summary
                // and the manifest metadata. Missing sha256 metadata becomes an empty string,
                // which never matches.
                if (info.Length != backup.FileSize || !FixedHashEquals(actualHash, backup.Sha256)
                    || !FixedHashEquals(actualHash, operation.Metadata.GetValueOrDefault("sha256") ?? string.Empty))
                    blockers.Add("外部备份大小或 SHA256 不匹配：" + backup.OperationId + ".reg");
                if (!BackupContainsOnlyRoot(path, root)) blockers.Add("外部备份文件头、精确根键或边界校验失败：" + backup.OperationId + ".reg");
                // The entry is added even after a mismatch, using the actual size and hash, so the
                // evidence fingerprint reflects the files on disk.
                backups.Add(new Phase4CompletionBackupEvidence(backup.OperationId, registryPath, path, info.Length, actualHash));
            }

            var lines = File.ReadAllLines(Path.Combine(evidence, "run.log"), Encoding.UTF8);
            // The log must have exactly 13 lines, and each must contain a tab-delimited PASS
            // field.
            if (lines.Length != 13 || lines.Any(line => !line.Contains("\tPASS\t", StringComparison.Ordinal)))
                blockers.Add("阶段四执行日志不是完整的 13 条 PASS。");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types are converted to a blocker; others propagate to the
            // caller. State gathered before the failure stays in the result.
            blockers.Add("阶段四完成证据读取失败：" + exception.GetType().Name + ": " + exception.Message);
        }
        return Result();

        Phase4CompletionEvidenceValidation Result()
        {
            // Identical messages are reported once. Messages that include a registry path or file
            // name stay distinct.
            var distinctBlockers = blockers.Distinct(StringComparer.Ordinal).ToArray();
            // Backups are sorted by path ignoring case, so execution-root order does not change
            // the fingerprint. The two booleans are rendered as "True" or "False".
            var bindingMaterial = string.Join("|", request.TargetVersion, taskId ?? string.Empty, summaryHash, rootFingerprint ?? string.Empty,
                protectedFingerprint, protectedUnchanged, rootsAbsent,
                string.Join(";", backups.OrderBy(item => item.RegistryPath, StringComparer.OrdinalIgnoreCase).Select(item => item.RegistryPath + ":" + item.Sha256)));
            return new Phase4CompletionEvidenceValidation(distinctBlockers.Length == 0, request.TargetVersion, taskId, summaryHash,
                rootFingerprint, protectedFingerprint, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bindingMaterial))),
                protectedUnchanged, rootsAbsent, protectedInventory, backups, distinctBlockers);
        }
    }

    /// <summary>
    /// A relative path such as "evidence" is rejected. GetFullPath then normalizes segments such as
    /// "..".
    /// </summary>
    private static string RequireAbsoluteDirectory(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new ArgumentException(name + "必须是绝对路径。");
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException(name + "不存在：" + full);
        return full;
    }

    /// <summary>
    /// A JSON document that is the literal null becomes InvalidDataException, which Validate
    /// catches.
    /// </summary>
    private static T ReadJson<T>(string path)
    {
        var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions());
        if (value == null) throw new InvalidDataException("无法读取 JSON：" + path);
        return value;
    }

    /// <summary>
    /// Property names match regardless of case, and enums are read from their names as strings.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the file's raw bytes, read as a stream.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Accepts exactly 64 hex characters in either case.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// A badly formatted input returns false instead of letting FromHexString throw. The comparison
    /// then runs on the decoded bytes.
    /// </summary>
    private static bool FixedHashEquals(string left, string right)
    {
        if (!IsSha256(left) || !IsSha256(right)) return false;
        return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left), Convert.FromHexString(right));
    }

    private static bool ProtectedInventoriesEqual(IEnumerable<ProtectedInventoryEntry> left, IEnumerable<ProtectedInventoryEntry> right)
    {
        return Normalize(left).SequenceEqual(Normalize(right));
    }

    /// <summary>
    /// Sorts with the same ordering used for comparison, then serializes with default options, so
    /// the same entries in any order produce the same fingerprint.
    /// </summary>
    public static string ComputeProtectedInventoryFingerprint(IEnumerable<ProtectedInventoryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var serialized = JsonSerializer.Serialize(Normalize(entries));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serialized)));
    }

    /// <summary>
    /// Category and Identity sort ignoring case, and Fingerprint sorts ordinally. Entries still
    /// tied keep their input order, because OrderBy is stable.
    /// </summary>
    private static ProtectedInventoryEntry[] Normalize(IEnumerable<ProtectedInventoryEntry> entries) =>
        entries.OrderBy(item => item.Category, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Identity, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Fingerprint, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Each of the eight named modules must appear with Success status. Extra modules are ignored.
    /// </summary>
    private static bool CriticalModulesComplete(ScanResult scan)
    {
        return new[] { "系统环境", "已安装产品", "Windows Installer", "程序目录", "注册表", "后台进程", "系统服务", "Toolbox 与用户数据" }
            .All(name => scan.Modules.Any(item => item.ModuleName == name && item.Status == ModuleExecutionStatus.Success));
    }

    /// <summary>
    /// CurrentUser maps to HKCU and anything else to HKLM, and the view is compared by its enum
    /// name. A root "Software\A" matches "Software\A\B" but not "Software\AB", because the
    /// backslash is appended.
    /// </summary>
    private static bool RootPresent(ScanResult scan, RegistryResidualRoot root)
    {
        return scan.RegistryItems.Any(item => string.Equals(item.Hive, root.Hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM", StringComparison.OrdinalIgnoreCase)
            && string.Equals(item.View, root.View.ToString(), StringComparison.OrdinalIgnoreCase)
            && (string.Equals(item.KeyPath, root.KeyPath, StringComparison.OrdinalIgnoreCase) || item.KeyPath.StartsWith(root.KeyPath + "\\", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Installed products and MSI records are checked together. Only Installed or Advertised
    /// entries for the target version count.
    /// </summary>
    private static bool TargetProductsAbsent(ScanResult scan, string targetVersion)
    {
        return !scan.Products.Concat(scan.MsiProducts).Any(item => item.IsSolidWorksRelated && item.State is ProductState.Installed or ProductState.Advertised
            && string.Equals(item.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A process counts when it may block installation and its version is blank or equals the
    /// target.
    /// </summary>
    private static int BlockingProcesses(ScanResult scan, string targetVersion) => scan.Processes.Count(item => item.MayBlockInstall
        && (string.IsNullOrWhiteSpace(item.DetectedVersion) || string.Equals(item.DetectedVersion, targetVersion, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Services follow the same rule as processes, except that shared services are never counted.
    /// </summary>
    private static int BlockingServices(ScanResult scan, string targetVersion) => scan.Services.Count(item => !item.IsShared && item.MayBlockInstall
        && (string.IsNullOrWhiteSpace(item.DetectedVersion) || string.Equals(item.DetectedVersion, targetVersion, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The first line must equal the backup header. Every bracketed key line must be the root
    /// itself or a descendant of it, and any "[-" removal line fails. Lines that are not keys, such
    /// as values, are skipped. With root HKEY_LOCAL_MACHINE\Software\A, the line
    /// [HKEY_LOCAL_MACHINE\Software\AB] fails. The result is true only if the root key itself
    /// appears.
    /// </summary>
    private static bool BackupContainsOnlyRoot(string path, RegistryResidualRoot root)
    {
        using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
        if (!string.Equals(reader.ReadLine(), RegistryBackupService.RegistryFileHeader, StringComparison.Ordinal)) return false;
        var expectedRoot = root.Hive == RegistryHiveTarget.CurrentUser
            ? "HKEY_CURRENT_USER\\" + root.KeyPath
            : "HKEY_LOCAL_MACHINE\\" + root.KeyPath;
        var containsRoot = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (!line.StartsWith("[", StringComparison.Ordinal) || !line.EndsWith("]", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[-", StringComparison.Ordinal)) return false;
            var keyPath = line[1..^1];
            if (string.Equals(keyPath, expectedRoot, StringComparison.OrdinalIgnoreCase)) containsRoot = true;
            else if (!keyPath.StartsWith(expectedRoot + "\\", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return containsRoot;
    }

    /// <summary>
    /// Missing JSON properties fall back to empty strings and empty lists, which then fail the
    /// status, count and match checks.
    /// </summary>
    private sealed class ExecutionSummaryDto
    {
        public string? TaskId { get; init; }
        public bool RootsAbsent { get; init; }
        public bool ProtectedInventoryUnchanged { get; init; }
        public bool AutomaticRollbackSucceeded { get; init; }
        public string BatchId { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string TargetVersion { get; init; } = string.Empty;
        public string RootPlanFingerprint { get; init; } = string.Empty;
        public IReadOnlyList<RegistryBackupResult> Backups { get; init; } = Array.Empty<RegistryBackupResult>();
        public IReadOnlyList<RegistryDeleteResult> Deletes { get; init; } = Array.Empty<RegistryDeleteResult>();
        public IReadOnlyList<string> Blockers { get; init; } = Array.Empty<string>();
        public IReadOnlyList<ScenarioDto> Checks { get; init; } = Array.Empty<ScenarioDto>();
    }

    /// <summary>
    /// Only the Passed flag of each check is read.
    /// </summary>
    private sealed class ScenarioDto
    {
        public bool Passed { get; init; }
    }
}
