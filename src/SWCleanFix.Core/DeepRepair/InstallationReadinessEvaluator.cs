/*
 * Runs the final installation-readiness gate for a target version and produces a report that only
 * diagnoses and installs nothing. Failed preconditions from the request become blocker messages,
 * and each evidence flag becomes a finding. Each optional flag has three states: true means clear,
 * false blocks, and null needs manual review. The before and after protected inventories are
 * sorted and compared, and a mismatch adds another blocker. The overall conclusion comes from the
 * blocker count, the manual-review findings, the uncertain item count and the pending-reboot flag,
 * in that order of priority. The report's residual risks, next steps and summary all follow from
 * that conclusion. A SHA-256 fingerprint is taken over the normalized request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>最终安装就绪门禁。缺失证据不会被视为已证明干净。</summary>
public sealed class InstallationReadinessEvaluator
{
    /// <summary>
    /// This text opens every report's residual risks, so even a Ready report lists at least one
    /// risk.
    /// </summary>
    private const string Disclaimer = "安装就绪仅表示当前规则和可读取证据未发现已知阻塞项，不保证第三方安装程序一定成功。";

    /// <summary>
    /// The blocker list is created by GlobalBlockers and then extended by BuildFindings and the
    /// inventory check, in that order.
    /// </summary>
    public InstallationReadinessFinalReport Evaluate(InstallationReadinessRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var blockers = GlobalBlockers(request);
        var findings = BuildFindings(request, blockers);
        // Manual-review findings are collected before the protected-inventory finding is added.
        // That is safe because that finding can only be Blocked or Preserved.
        var manual = findings.Where(item => item.Status == InstallationReadinessFindingStatus.ManualReview).ToArray();
        // Normalize sorts both lists, so the same entries given in a different order still count
        // as unchanged.
        var protectedUnchanged = InventoriesEqual(request.ProtectedInventoryBefore, request.ProtectedInventoryAfter);
        // When capture is incomplete, no inventory finding is added here, because GlobalBlockers
        // has already recorded that gap as a blocker.
        if (request.ProtectedInventoryCaptureComplete && !protectedUnchanged)
        {
            blockers.Add("受保护清单前后不一致。");
            findings.Add(Finding(
                "protected-inventory",
                "P5-PROTECT-INVENTORY",
                "受保护清单一致性",
                InstallationReadinessFindingStatus.Blocked,
                RiskLevel.Critical,
                "受保护清单前后不一致。",
                "停止安装并恢复受保护数据、共享组件或其他产品。"));
        }
        else if (request.ProtectedInventoryCaptureComplete)
        {
            findings.Add(Finding(
                "protected-inventory",
                "P5-PROTECT-INVENTORY",
                "受保护清单一致性",
                InstallationReadinessFindingStatus.Preserved,
                RiskLevel.None,
                "受保护清单前后完全一致。",
                "继续保留所有受保护项目。"));
        }

        // Any blocker wins, then manual review, then a pending reboot. For example, with no
        // blockers, no manual findings, zero uncertain items and RebootPending true, the result is
        // ReadyAfterReboot.
        var conclusion = blockers.Count > 0
            ? InstallationReadinessConclusion.Blocked
            : manual.Length > 0 || request.UncertainItemCount > 0
                ? InstallationReadinessConclusion.ManualReviewRequired
                : request.RebootPending
                    ? InstallationReadinessConclusion.ReadyAfterReboot
                    : InstallationReadinessConclusion.Ready;
        var residualRisks = ResidualRisks(request, manual, conclusion);
        // Only a plain Ready result lets installation proceed, and ReadyAfterReboot does not. The
        // report's blockers are deduplicated, but the summary counts the undeduplicated list.
        // ProtectedItems holds the sorted after-inventory.
        return new InstallationReadinessFinalReport
        {
            TargetVersion = request.TargetVersion,
            Conclusion = conclusion,
            Fingerprint = Fingerprint(request),
            CreatedAt = DateTimeOffset.Now,
            DiagnosticOnly = true,
            InstallationMayProceed = conclusion == InstallationReadinessConclusion.Ready,
            ProtectedInventoryUnchanged = request.ProtectedInventoryCaptureComplete && protectedUnchanged,
            Summary = Summary(conclusion, blockers.Count, manual.Length),
            Disclaimer = Disclaimer,
            Blockers = blockers.Distinct(StringComparer.Ordinal).ToArray(),
            ResidualRisks = residualRisks,
            NextSteps = NextSteps(conclusion, blockers, residualRisks),
            StageDependencies = new Dictionary<string, bool>(StringComparer.Ordinal)
            {
                ["Phase3Completed"] = request.Phase3Completed,
                ["Phase4Completed"] = request.Phase4Completed,
                ["P5Batch01Completed"] = request.Batch01Completed,
                ["P5Batch02Completed"] = request.Batch02Completed,
                ["P5Batch03Completed"] = request.Batch03Completed,
                ["P5Batch04Completed"] = request.Batch04Completed,
            },
            Findings = findings,
            CandidateClassifications = request.CandidateClassifications.OrderBy(item => item.CandidateId, StringComparer.Ordinal).ToArray(),
            SupportedRepairSources = request.SupportedRepairSources
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            ProtectedItems = Normalize(request.ProtectedInventoryAfter),
        };
    }

    /// <summary>
    /// Each failed precondition adds one message. The four batch flags share a single message, so
    /// two unfinished batches still give one blocker.
    /// </summary>
    private static List<string> GlobalBlockers(InstallationReadinessRequest request)
    {
        var blockers = new List<string>();
        if (string.IsNullOrWhiteSpace(request.TargetVersion)) blockers.Add("未明确选择目标版本。");
        if (!request.Phase3Completed) blockers.Add("阶段三正规卸载编排尚未完成。");
        if (!request.Phase4Completed) blockers.Add("阶段四真实残留执行闭环尚未完成（P4-DEFER-001）。");
        if (!request.Batch01Completed || !request.Batch02Completed || !request.Batch03Completed || !request.Batch04Completed)
        {
            blockers.Add("阶段五前置批次尚未全部验收通过。");
        }
        if (!request.RuleLibraryHealthy) blockers.Add("规则库未通过完整性校验。");
        if (!request.CriticalScanComplete) blockers.Add("关键扫描模块未完整执行。");
        if (!request.FinalReportConsistent) blockers.Add("最终报告与输入证据不一致。");
        if (!request.ProtectedInventoryCaptureComplete) blockers.Add("受保护清单未完成前后采集。");
        return blockers;
    }

    /// <summary>
    /// Blockers for false evidence are added straight into the caller's list, so this call changes
    /// the Evaluate result beyond its returned findings.
    /// </summary>
    private static List<InstallationReadinessFinding> BuildFindings(InstallationReadinessRequest request, List<string> blockers)
    {
        var findings = new List<InstallationReadinessFinding>();
        AddAbsenceFinding(findings, blockers, "product-records", "P5-READY-PRODUCT", "目标版本产品记录", request.TargetProductRecordsAbsent, "仍检测到目标版本产品记录。");
        AddAbsenceFinding(findings, blockers, "msi-products", "P5-READY-MSI", "目标版本 MSI 产品", request.TargetMsiProductsAbsent, "仍检测到目标版本 MSI 产品。");
        AddAbsenceFinding(findings, blockers, "core-directories", "P5-READY-FILES", "目标版本核心目录", request.TargetCoreDirectoriesAbsent, "仍检测到目标版本核心目录。");
        AddAbsenceFinding(findings, blockers, "processes", "P5-READY-PROCESS", "目标版本进程", request.TargetProcessesStopped, "仍有目标版本相关进程运行。");
        AddAbsenceFinding(findings, blockers, "services", "P5-READY-SERVICE", "目标版本专属服务", request.TargetServicesStopped, "仍有目标版本专属服务运行。");
        AddAbsenceFinding(findings, blockers, "installation-manager", "P5-READY-IM", "Installation Manager 冲突", request.InstallationManagerConflictAbsent, "检测到 Installation Manager 冲突或未完成任务。");
        // The other-versions flag also has three states, but a false value is Critical, where the
        // absence checks give High.
        if (request.OtherVersionsIntact == true)
        {
            findings.Add(Finding("other-versions", "P5-PROTECT-OTHER-VERSIONS", "其他版本保护", InstallationReadinessFindingStatus.Preserved, RiskLevel.None, "其他版本和共享引用保持完整。", "继续保留，不纳入目标版本处理。"));
        }
        else if (request.OtherVersionsIntact == false)
        {
            blockers.Add("其他 SOLIDWORKS 版本或共享引用前后不一致。");
            findings.Add(Finding("other-versions", "P5-PROTECT-OTHER-VERSIONS", "其他版本保护", InstallationReadinessFindingStatus.Blocked, RiskLevel.Critical, "其他 SOLIDWORKS 版本或共享引用前后不一致。", "停止安装，恢复其他版本或共享组件后重新扫描。"));
        }
        else
        {
            findings.Add(Finding("other-versions", "P5-PROTECT-OTHER-VERSIONS", "其他版本保护", InstallationReadinessFindingStatus.ManualReview, RiskLevel.High, "没有完整的其他版本一致性证据。", "人工核对其他版本和共享组件后重新生成报告。"));
        }
        // The reboot finding has status RebootRequired, not ManualReview, so it never counts as
        // manual review. It only moves a result without blockers to ReadyAfterReboot.
        if (request.RebootPending)
        {
            findings.Add(Finding("reboot", "P5-READY-REBOOT", "Windows 待重启状态", InstallationReadinessFindingStatus.RebootRequired, RiskLevel.High, "系统报告存在待重启状态。", "保存工作并重启 Windows，然后重新扫描和生成本报告。"));
        }
        else
        {
            findings.Add(Finding("reboot", "P5-READY-REBOOT", "Windows 待重启状态", InstallationReadinessFindingStatus.Clear, RiskLevel.None, "未检测到待重启状态。", "无需因当前状态重启。"));
        }
        // The conclusion also checks UncertainItemCount directly. A zero or negative count is
        // treated as clear.
        if (request.UncertainItemCount > 0)
        {
            findings.Add(Finding("uncertain", "P5-READY-UNCERTAIN", "不确定候选项", InstallationReadinessFindingStatus.ManualReview, RiskLevel.High, $"存在 {request.UncertainItemCount} 个不确定候选项。", "逐项确认归属，不要自动清理。"));
        }
        else
        {
            findings.Add(Finding("uncertain", "P5-READY-UNCERTAIN", "不确定候选项", InstallationReadinessFindingStatus.Clear, RiskLevel.None, "没有未决的不确定候选项。", "无需人工处置。"));
        }
        return findings;
    }

    /// <summary>
    /// Missing evidence (null) becomes a ManualReview finding without a blocker, so it stops a
    /// Ready result but cannot cause Blocked.
    /// </summary>
    private static void AddAbsenceFinding(ICollection<InstallationReadinessFinding> findings, ICollection<string> blockers, string id, string ruleId, string name, bool? clear, string blockedReason)
    {
        if (clear == true)
        {
            findings.Add(Finding(id, ruleId, name, InstallationReadinessFindingStatus.Clear, RiskLevel.None, name + "复核通过。", "无需处理。"));
            return;
        }
        if (clear == false)
        {
            blockers.Add(blockedReason);
            findings.Add(Finding(id, ruleId, name, InstallationReadinessFindingStatus.Blocked, RiskLevel.High, blockedReason, "先处理该阻塞项，然后执行完整复扫。"));
            return;
        }
        findings.Add(Finding(id, ruleId, name, InstallationReadinessFindingStatus.ManualReview, RiskLevel.High, name + "缺少可确认的完整证据。", "人工核对后重新生成报告。"));
    }

    private static InstallationReadinessFinding Finding(string id, string ruleId, string name, InstallationReadinessFindingStatus status, RiskLevel risk, string evidence, string recommendation) => new(id, ruleId, name, status, risk, evidence, recommendation);

    /// <summary>
    /// The fallback branch covers ManualReviewRequired, and it reports the count of manual
    /// findings, not the uncertain item count.
    /// </summary>
    private static string Summary(InstallationReadinessConclusion conclusion, int blockerCount, int manualCount) => conclusion switch
    {
        InstallationReadinessConclusion.Ready => "当前证据未发现已知安装阻塞项。",
        InstallationReadinessConclusion.ReadyAfterReboot => "除待重启状态外未发现已知安装阻塞项；重启并复扫后再安装。",
        InstallationReadinessConclusion.Blocked => $"发现 {blockerCount} 个安装阻塞条件，当前不得继续安装。",
        _ => $"存在 {manualCount} 个需要人工复核的条件，当前不能给出 Ready 结论。",
    };

    /// <summary>
    /// The order is the disclaimer, then the uncertain count, then each manual finding's evidence,
    /// then the reboot note. Ordinal Distinct drops repeated text and keeps the first one.
    /// </summary>
    private static IReadOnlyList<string> ResidualRisks(InstallationReadinessRequest request, IReadOnlyList<InstallationReadinessFinding> manual, InstallationReadinessConclusion conclusion)
    {
        var risks = new List<string> { Disclaimer };
        if (request.UncertainItemCount > 0) risks.Add($"仍有 {request.UncertainItemCount} 个不确定候选项。");
        risks.AddRange(manual.Select(item => item.Evidence));
        if (conclusion == InstallationReadinessConclusion.ReadyAfterReboot) risks.Add("重启前状态可能继续影响 Windows Installer。当前不能直接安装。");
        return risks.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A Blocked result gives one step per blocker. A manual-review result gives one step per
    /// residual risk, so the disclaimer also becomes a review step.
    /// </summary>
    private static IReadOnlyList<string> NextSteps(InstallationReadinessConclusion conclusion, IReadOnlyList<string> blockers, IReadOnlyList<string> residualRisks) => conclusion switch
    {
        InstallationReadinessConclusion.Ready => ["保留本报告，使用可信的官方安装介质开始安装；若安装失败，保留安装日志并重新诊断。"],
        InstallationReadinessConclusion.ReadyAfterReboot => ["保存工作并重启 Windows。", "重启后重新运行完整扫描和安装就绪验证，不要沿用本次结论。"],
        InstallationReadinessConclusion.Blocked => blockers.Select(item => "处理并复核：" + item).ToArray(),
        _ => residualRisks.Select(item => "人工复核：" + item).ToArray(),
    };

    /// <summary>
    /// Equality per entry follows ProtectedInventoryEntry's own Equals, applied position by
    /// position after sorting.
    /// </summary>
    private static bool InventoriesEqual(IReadOnlyList<ProtectedInventoryEntry> before, IReadOnlyList<ProtectedInventoryEntry> after)
        => Normalize(before).SequenceEqual(Normalize(after));

    /// <summary>
    /// Category and identity are sorted ignoring case, and the fingerprint is sorted exactly, so
    /// the resulting order is fixed.
    /// </summary>
    private static ProtectedInventoryEntry[] Normalize(IEnumerable<ProtectedInventoryEntry> entries) => entries
        .OrderBy(item => item.Category, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.Identity, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.Fingerprint, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// CreatedAt is left out, so the same request always gives the same fingerprint. Source strings
    /// are sorted here but not filtered or deduplicated, unlike the report's list.
    /// </summary>
    private static string Fingerprint(InstallationReadinessRequest request)
    {
        var payload = JsonSerializer.Serialize(new
        {
            request.TargetVersion,
            request.Phase3Completed,
            request.Phase4Completed,
            request.Batch01Completed,
            request.Batch02Completed,
            request.Batch03Completed,
            request.Batch04Completed,
            request.RuleLibraryHealthy,
            request.CriticalScanComplete,
            request.FinalReportConsistent,
            request.RebootPending,
            request.TargetProductRecordsAbsent,
            request.TargetMsiProductsAbsent,
            request.TargetCoreDirectoriesAbsent,
            request.TargetProcessesStopped,
            request.TargetServicesStopped,
            request.InstallationManagerConflictAbsent,
            request.OtherVersionsIntact,
            request.ProtectedInventoryCaptureComplete,
            request.UncertainItemCount,
            CandidateClassifications = request.CandidateClassifications.OrderBy(item => item.CandidateId, StringComparer.Ordinal),
            SupportedRepairSources = request.SupportedRepairSources.OrderBy(item => item, StringComparer.OrdinalIgnoreCase),
            ProtectedInventoryBefore = Normalize(request.ProtectedInventoryBefore),
            ProtectedInventoryAfter = Normalize(request.ProtectedInventoryAfter),
        });
        // The result is the SHA-256 of the UTF-8 JSON, written as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }
}
