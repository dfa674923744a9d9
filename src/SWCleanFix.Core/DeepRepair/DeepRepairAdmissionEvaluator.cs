/*
 * Decides, for each deep-repair candidate, whether it may go on to diagnosis, and never grants
 * write access. Evaluate first collects request-wide blockers. If there are any, every candidate
 * is Blocked with their joined text; otherwise each candidate passes through an ordered chain of
 * checks that ends in a per-kind decision. The plan's status comes from that global block and from
 * how many items reached Diagnose. A SHA-256 fingerprint of the request inputs is attached to the
 * plan.
 */
namespace SWCleanFix.Core.DeepRepair;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

/// <summary>
/// 深度修复准入评估器。
/// 所有候选项都必须经过正规卸载与残留执行完成状态、规则库、关键扫描、待重启状态和目标版本等全部阻断门控；
/// 准入不授予任何执行权限。
/// </summary>
public sealed class DeepRepairAdmissionEvaluator
{
    /// <summary>
    /// Status precedence is: Blocked whenever any global blocker exists, else ReadyForDiagnosis
    /// when at least one item is Diagnose, else NoEligibleCandidates, which includes an empty
    /// candidate list. Example: no blockers and two candidates, one ManualReview and one Diagnose,
    /// gives eligibleCount 1 and ReadyForDiagnosis.
    /// </summary>
    public DeepRepairAdmissionPlan Evaluate(DeepRepairAdmissionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The same blocker list instance is handed to every item's reason and to the plan's
        // Blockers.
        var blockers = GlobalBlockers(request);
        var globallyBlocked = blockers.Count > 0;
        var items = request.Candidates
            .Select(candidate => EvaluateCandidate(candidate, request.TargetVersion, globallyBlocked, blockers))
            .ToArray();
        // Only Diagnose counts as eligible; ManualReview items are not counted.
        var eligibleCount = items.Count(item => item.EligibleForDiagnosis);

        return new DeepRepairAdmissionPlan
        {
            TargetVersion = request.TargetVersion,
            Status = globallyBlocked
                ? DeepRepairAdmissionStatus.Blocked
                : eligibleCount > 0
                    ? DeepRepairAdmissionStatus.ReadyForDiagnosis
                    : DeepRepairAdmissionStatus.NoEligibleCandidates,
            Fingerprint = Fingerprint(request),
            WriteActionsAllowed = false,
            EligibleCount = eligibleCount,
            Blockers = blockers,
            Items = items
        };
    }

    /// <summary>
    /// Each failed gate adds one message, in this fixed order, so the joined reasons are stable. A
    /// whitespace-only target version counts as missing.
    /// </summary>
    private static List<string> GlobalBlockers(DeepRepairAdmissionRequest request)
    {
        var blockers = new List<string>();
        if (string.IsNullOrWhiteSpace(request.TargetVersion))
        {
            blockers.Add("未明确选择目标版本。");
        }

        if (!request.Phase3Completed)
        {
            blockers.Add("阶段三正规卸载编排尚未完成。");
        }

        if (!request.Phase4Completed)
        {
            blockers.Add("阶段四真实残留执行闭环尚未完成。");
        }

        if (!request.RuleLibraryHealthy)
        {
            blockers.Add("规则库未通过完整性校验。");
        }

        if (!request.CriticalScanComplete)
        {
            blockers.Add("关键扫描模块未完整执行。");
        }

        if (request.RebootPending)
        {
            blockers.Add("系统存在待重启状态。");
        }

        return blockers;
    }

    private static DeepRepairAdmissionItem EvaluateCandidate(
        DeepRepairCandidate candidate,
        string? targetVersion,
        bool globallyBlocked,
        IReadOnlyList<string> blockers)
    {
        DeepRepairDisposition disposition;
        string reason;

        // Branch order decides precedence: global blocks first, then the preserve scope, then
        // evidence and version, then official uninstall, then kind. A protected candidate with
        // incomplete evidence therefore ends as Preserve, not Blocked.
        if (globallyBlocked)
        {
            disposition = DeepRepairDisposition.Blocked;
            // Messages are joined with a full-width semicolon. Example: rule library unhealthy and
            // reboot pending gives those two messages, in GlobalBlockers order.
            reason = string.Join("；", blockers);
        }
        else if (candidate.IsProtected || candidate.IsSharedComponent || candidate.IsOtherVersion || candidate.IsOtherDassaultSoftware)
        {
            disposition = DeepRepairDisposition.Preserve;
            reason = "属于受保护、共享、其他版本或其他 Dassault 范围，必须保留。";
        }
        else if (!candidate.RuleMatched || !candidate.EvidenceComplete || !candidate.HasExactTargetVersionEvidence ||
                 !string.Equals(candidate.DetectedVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            // Reaching this branch means the target version is non-blank, so a null
            // DetectedVersion never equals it and is blocked here. Version matching ignores case
            // only.
            disposition = DeepRepairDisposition.Blocked;
            reason = "RuleId、证据完整性或目标版本专属性不足。";
        }
        else if (candidate.OfficialUninstallAvailable)
        {
            // A candidate that still has an official uninstall entry goes back to regular
            // uninstall, even if its kind would otherwise qualify.
            disposition = DeepRepairDisposition.RegularUninstallFirst;
            reason = "仍存在可信官方卸载入口，必须返回阶段三正规卸载。";
        }
        else
        {
            (disposition, reason) = CandidateDisposition(candidate);
        }

        // EligibleForDiagnosis is true only for the Diagnose disposition.
        return new DeepRepairAdmissionItem(
            candidate.Id,
            candidate.RuleId,
            candidate.DisplayName,
            candidate.Target,
            candidate.DetectedVersion,
            candidate.Kind,
            candidate.RiskLevel,
            disposition,
            disposition == DeepRepairDisposition.Diagnose,
            reason,
            candidate.Evidence);
    }

    /// <summary>
    /// Each kind has one conjunction of evidence flags. Meeting it gives Diagnose for
    /// MsiCacheMissing, MissingUninstaller and LockedFile, and ManualReview for InventoryConflict
    /// and OrphanService. Any other kind, or an unmet condition, falls through to Blocked.
    /// </summary>
    private static (DeepRepairDisposition Disposition, string Rationale) CandidateDisposition(DeepRepairCandidate candidate)
    {
        switch (candidate.Kind)
        {
            case DeepRepairCandidateKind.MsiCacheMissing:
                // Example: ProductCode present, context and state known, LocalPackage expected but
                // still present makes the condition fail, and the result is Blocked.
                if (candidate.ProductCodePresent &&
                    candidate.InstallContextKnown &&
                    candidate.InstallStateKnown &&
                    candidate.LocalPackageExpected &&
                    !candidate.LocalPackagePresent)
                {
                    return (DeepRepairDisposition.Diagnose, "MSI 身份、上下文和状态完整，LocalPackage 缺失；仅准入受支持诊断，不允许删除或伪造缓存。");
                }
                break;
            case DeepRepairCandidateKind.MissingUninstaller:
                if (candidate.UninstallCommandPathKnown && !candidate.UninstallCommandTargetPresent)
                {
                    return (DeepRepairDisposition.Diagnose, "明确的卸载程序绝对路径已确认缺失，可进入深度诊断。");
                }
                break;
            case DeepRepairCandidateKind.LockedFile:
                if (candidate.LockedTargetConfirmed)
                {
                    return (DeepRepairDisposition.Diagnose, "目标文件占用证据完整，可进入重启续作诊断；当前不结束进程或安排删除。");
                }
                break;
            case DeepRepairCandidateKind.InventoryConflict:
                if (candidate.InventoryContradictionConfirmed)
                {
                    return (DeepRepairDisposition.ManualReview, "安装记录、MSI 与文件状态存在已确认矛盾，需在 P5-02 进一步判定归属。");
                }
                break;
            case DeepRepairCandidateKind.OrphanService:
                if (candidate.ServiceIdentityKnown && !candidate.ServiceBinaryPresent)
                {
                    return (DeepRepairDisposition.ManualReview, "服务身份已知且二进制缺失，需在 P5-02/P5-03 进一步验证共享引用。");
                }
                break;
        }

        return (
            DeepRepairDisposition.Blocked,
            "候选类型或必要证据不足，禁止进入深度修复。");
    }

    /// <summary>
    /// Candidates are sorted by Id with ordinal comparison, so input order does not change the
    /// hash; ties keep their input order. DisplayName, RiskLevel and Evidence are left out, so
    /// changes to them leave the fingerprint unchanged. The 32-byte digest becomes a 64-character
    /// uppercase hex string.
    /// </summary>
    private static string Fingerprint(DeepRepairAdmissionRequest request)
    {
        var material = JsonSerializer.Serialize(new
        {
            request.TargetVersion,
            request.Phase3Completed,
            request.Phase4Completed,
            request.RuleLibraryHealthy,
            request.CriticalScanComplete,
            request.RebootPending,
            Candidates = request.Candidates
                .OrderBy(item => item.Id, StringComparer.Ordinal)
                .Select(item => new
                {
                    item.Id,
                    item.RuleId,
                    item.Target,
                    item.DetectedVersion,
                    item.Kind,
                    item.RuleMatched,
                    item.EvidenceComplete,
                    item.HasExactTargetVersionEvidence,
                    item.OfficialUninstallAvailable,
                    item.IsProtected,
                    item.IsSharedComponent,
                    item.IsOtherVersion,
                    item.IsOtherDassaultSoftware,
                    item.ProductCodePresent,
                    item.InstallContextKnown,
                    item.InstallStateKnown,
                    item.LocalPackageExpected,
                    item.LocalPackagePresent,
                    item.UninstallCommandPathKnown,
                    item.UninstallCommandTargetPresent,
                    item.InventoryContradictionConfirmed,
                    item.ServiceIdentityKnown,
                    item.ServiceBinaryPresent,
                    item.LockedTargetConfirmed
                })
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }
}
