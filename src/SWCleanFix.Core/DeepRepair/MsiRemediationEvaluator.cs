/*
 * Turns a remediation request into a plan that says, for each Windows Installer product candidate,
 * whether a repair or an uninstall may be proposed, or whether the candidate is preserved,
 * blocked, needs a source, or needs manual review. Evaluate first collects request-wide blockers,
 * then maps every candidate through EvaluateCandidate, which either marks it Blocked with those
 * blockers or hands it to the ordered checks in Classify. The plan's status, counts and command
 * permission are derived from the resulting dispositions. A SHA-256 fingerprint of the request is
 * attached, so the same input gives the same hash. The class keeps no state between calls.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SWCleanFix.Core.DeepRepair;

public sealed partial class MsiRemediationEvaluator
{
    public MsiRemediationPlan Evaluate(MsiRemediationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Computed once and shared by every candidate. If any blocker exists, every item becomes
        // Blocked, so both counts below are zero.
        var globalBlockers = GlobalBlockers(request);
        var items = request.Candidates.Select(candidate => EvaluateCandidate(
            request.TargetVersion,
            candidate,
            globalBlockers)).ToArray();
        var repairCount = items.Count(item => item.Disposition == MsiRemediationDisposition.SupportedRepair);
        var uninstallCount = items.Count(item => item.Disposition == MsiRemediationDisposition.SupportedUninstall);
        // Status precedence is Blocked, then Ready, then NoActionRequired. For example, no global
        // blockers and one SupportedRepair item gives Ready with CommandGenerationAllowed true.
        // Items that end as ManualReview or HealthyNoAction alone give NoActionRequired.
        return new MsiRemediationPlan
        {
            TargetVersion = request.TargetVersion,
            Status = globalBlockers.Count > 0
                ? MsiRemediationPlanStatus.Blocked
                : repairCount + uninstallCount > 0 ? MsiRemediationPlanStatus.Ready : MsiRemediationPlanStatus.NoActionRequired,
            Fingerprint = Fingerprint(request),
            CommandGenerationAllowed = globalBlockers.Count == 0 && repairCount + uninstallCount > 0,
            RepairCount = repairCount,
            UninstallCount = uninstallCount,
            BlockedCount = items.Count(item => item.Disposition == MsiRemediationDisposition.Blocked),
            Blockers = globalBlockers,
            Items = items
        };
    }

    /// <summary>
    /// A null candidate throws here, which aborts the whole Evaluate call rather than skipping that
    /// entry.
    /// </summary>
    private static MsiRemediationItem EvaluateCandidate(
        string targetVersion,
        MsiRemediationCandidate candidate,
        IReadOnlyList<string> globalBlockers)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Global blockers are joined with a full-width semicolon into one reason, and Classify is
        // not consulted at all.
        var (disposition, reason) = globalBlockers.Count > 0
            ? (MsiRemediationDisposition.Blocked, string.Join("；", globalBlockers))
            : Classify(targetVersion, candidate);
        // The supported flag is true only for SupportedRepair and SupportedUninstall. The product
        // code is uppercased only when it is a valid braced GUID.
        return new MsiRemediationItem(
            candidate.Id,
            candidate.RuleId,
            candidate.DisplayName,
            NormalizeProductCode(candidate.ProductCode),
            candidate.DetectedVersion,
            candidate.InstallContext,
            candidate.UserSid,
            candidate.InstallState,
            candidate.LocalPackagePath,
            candidate.LocalPackagePresent,
            candidate.LocalPackageValidated,
            candidate.Intent,
            disposition,
            disposition is MsiRemediationDisposition.SupportedRepair or MsiRemediationDisposition.SupportedUninstall,
            reason,
            candidate.Evidence);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. For example, a protected candidate
    /// with missing evidence returns Preserve, not Blocked, because protection is tested first.
    /// </summary>
    private static (MsiRemediationDisposition Disposition, string Reason) Classify(
        string targetVersion,
        MsiRemediationCandidate candidate)
    {
        if (candidate.IsProtected || candidate.IsSharedComponent ||
            candidate.HasOtherVersionReference || candidate.IsOtherDassaultSoftware)
        {
            return (MsiRemediationDisposition.Preserve, "属于受保护、共享、其他版本或其他 Dassault 范围，禁止 MSI 修复或卸载。");
        }

        // A null ProductCode is matched as empty and so fails. DetectedVersion must equal the
        // target exactly, ignoring only case, so "1.0" does not match "1.0.0".
        if (string.IsNullOrWhiteSpace(candidate.RuleId) || !candidate.RuleMatched ||
            !candidate.EvidenceComplete || candidate.Evidence.Count == 0 ||
            !candidate.ProductCodeValid || !ProductCodeRegex().IsMatch(candidate.ProductCode ?? string.Empty) ||
            !candidate.HasExactTargetVersionEvidence ||
            !string.Equals(candidate.DetectedVersion, targetVersion, StringComparison.OrdinalIgnoreCase) ||
            !candidate.ProductRegistrationPresent ||
            candidate.InstallContext == ProductInstallContext.Unknown ||
            candidate.InstallState == ProductState.Unknown)
        {
            return (MsiRemediationDisposition.Blocked, "ProductCode、产品注册、上下文、状态、RuleId、目标版本或证据完整性不足。");
        }

        // User-context installs never reach a supported disposition. A missing SID blocks the
        // candidate; a present SID still only yields ManualReview.
        if (candidate.InstallContext != ProductInstallContext.Machine)
        {
            return string.IsNullOrWhiteSpace(candidate.UserSid)
                ? (MsiRemediationDisposition.Blocked, "按用户安装的 MSI 记录缺少 UserSid，禁止跨上下文执行。")
                : (MsiRemediationDisposition.ManualReview, "按用户安装的 MSI 必须在原用户上下文中人工复核，首版不提升权限跨用户执行。");
        }

        // LocalPackagePresent is a nullable bool with three outcomes: null (unknown) leads to
        // review, false needs the original source, and true continues to path validation.
        if (candidate.LocalPackagePresent is null)
        {
            return (
                MsiRemediationDisposition.ManualReview,
                "无法确认 LocalPackage 是否存在，禁止生成 MSI 命令。");
        }

        if (candidate.LocalPackagePresent == false)
        {
            return (
                MsiRemediationDisposition.SourceRequired,
                "Windows Installer 缓存缺失；必须使用同版本官方原始安装来源，禁止伪造、复制或删除缓存。");
        }

        // Path.IsPathFullyQualified rejects relative paths such as "cache\\a.msi" and accepts
        // "C:\\cache\\a.msi". The separate validated flag must also be set.
        if (string.IsNullOrWhiteSpace(candidate.LocalPackagePath) ||
            !Path.IsPathFullyQualified(candidate.LocalPackagePath) ||
            !candidate.LocalPackageValidated)
        {
            return (MsiRemediationDisposition.Blocked, "LocalPackage 标记为存在，但缓存路径未完成绝对路径、存在性和重解析点验证。");
        }

        // DiagnoseOnly with any state other than Installed falls through to the Advertised/Absent
        // check and then to the final ManualReview.
        if (candidate.InstallState == ProductState.Installed && candidate.Intent == MsiRemediationIntent.DiagnoseOnly)
        {
            return (MsiRemediationDisposition.HealthyNoAction, "MSI 登记、机器上下文和 LocalPackage 完整，当前不需要深度修复。");
        }

        if (candidate.InstallState is ProductState.Advertised or ProductState.Absent)
        {
            return (MsiRemediationDisposition.ManualReview, "Advertised/Absent 状态不能直接进入修复或卸载，应返回孤立记录和多源证据复核。");
        }

        if (candidate.Intent == MsiRemediationIntent.Repair)
        {
            // Broken plus RepairSupported gives SupportedRepair. Broken without RepairSupported,
            // or UpgradeReferenced, fails both tests and gives ManualReview. Installed gives
            // HealthyNoAction.
            return candidate.InstallState == ProductState.Broken && candidate.RepairSupported
                ? (MsiRemediationDisposition.SupportedRepair, "损坏状态、机器上下文、有效 ProductCode 和 LocalPackage 均已确认，可生成受支持的 msiexec /fa 修复命令。")
                : candidate.InstallState != ProductState.Installed
                    ? (MsiRemediationDisposition.ManualReview, "当前状态或产品能力不能证明受支持修复可用。")
                    : (MsiRemediationDisposition.HealthyNoAction, "没有确认损坏状态，不执行不必要的 MSI 修复。");
        }

        if (candidate.Intent == MsiRemediationIntent.Uninstall)
        {
            // Both flags must be true. An attempted uninstall that did not fail still returns
            // RegularUninstallFirst.
            if (!candidate.RegularUninstallAttempted || !candidate.RegularUninstallFailed)
            {
                return (MsiRemediationDisposition.RegularUninstallFirst, "必须先执行阶段三正规卸载；深度修复不能取代首选官方卸载入口。");
            }

            // Advertised and Absent never get here, because they were already returned above.
            return candidate.UninstallSupported && candidate.InstallState is
                ProductState.Installed or ProductState.UpgradeReferenced or ProductState.Broken
                ? (MsiRemediationDisposition.SupportedUninstall, "正规卸载失败且 MSI 身份、机器上下文和 LocalPackage 完整，可生成受支持的 msiexec /x 命令。")
                : (MsiRemediationDisposition.ManualReview, "正规卸载失败，但当前 MSI 状态不允许安全重试受支持卸载。");
        }

        // Reached by DiagnoseOnly with a non-Installed state, or by any other intent value.
        return (MsiRemediationDisposition.ManualReview, "只读诊断发现异常，但没有经授权的修复或卸载意图。");
    }

    /// <summary>
    /// Every failing condition is recorded instead of stopping at the first one, so the joined
    /// reason lists them all in this fixed order.
    /// </summary>
    private static List<string> GlobalBlockers(MsiRemediationRequest request)
    {
        var blockers = new List<string>();
        if (string.IsNullOrWhiteSpace(request.TargetVersion)) blockers.Add("未明确选择目标版本。");
        if (!request.Phase3Completed) blockers.Add("阶段三正规卸载编排尚未完成。");
        if (!request.Phase4Completed) blockers.Add("阶段四真实残留执行闭环尚未完成。");
        if (!request.RuleLibraryHealthy) blockers.Add("规则库未通过完整性校验。");
        if (!request.CriticalScanComplete) blockers.Add("关键扫描模块未完整执行。");
        if (request.RebootPending) blockers.Add("系统存在待重启状态。");
        if (!request.IsAdministrator) blockers.Add("MSI 写操作要求管理员权限。");
        // A virtual machine passes this check without approval. A physical machine needs the
        // explicit approval flag.
        if (!request.IsVirtualMachine && !request.PhysicalMachineExecutionApproved)
        {
            blockers.Add("MSI 写路径要求带快照虚拟机，或在 VM 验收通过后取得单独的物理机执行批准。");
        }
        if (!request.MsiexecTrusted) blockers.Add("系统 msiexec.exe 的路径、发布者或签名未通过校验。");
        return blockers;
    }

    /// <summary>
    /// Non-matching codes, including null, are returned unchanged.
    /// </summary>
    private static string NormalizeProductCode(string productCode) =>
        ProductCodeRegex().IsMatch(productCode ?? string.Empty) ? productCode.ToUpperInvariant() : productCode;

    /// <summary>
    /// Candidates are sorted by Id with ordinal comparison, so their input order does not change
    /// the hash. DisplayName and Evidence are left out, so changing only those leaves the
    /// fingerprint the same. ProductCode is hashed before normalization, so a change in letter case
    /// alters it.
    /// </summary>
    private static string Fingerprint(MsiRemediationRequest request)
    {
        var normalized = new
        {
            request.TargetVersion,
            request.Phase3Completed,
            request.Phase4Completed,
            request.RuleLibraryHealthy,
            request.CriticalScanComplete,
            request.RebootPending,
            request.IsAdministrator,
            request.IsVirtualMachine,
            request.PhysicalMachineExecutionApproved,
            request.MsiexecTrusted,
            Candidates = request.Candidates.OrderBy(item => item.Id, StringComparer.Ordinal).Select(item => new
            {
                item.Id,
                item.RuleId,
                item.ProductCode,
                item.ProductCodeValid,
                item.DetectedVersion,
                item.HasExactTargetVersionEvidence,
                item.InstallContext,
                item.UserSid,
                item.InstallState,
                item.LocalPackagePath,
                item.LocalPackagePresent,
                item.LocalPackageValidated,
                item.ProductRegistrationPresent,
                item.RepairSupported,
                item.UninstallSupported,
                item.RegularUninstallAttempted,
                item.RegularUninstallFailed,
                item.Intent,
                item.RuleMatched,
                item.EvidenceComplete,
                item.IsProtected,
                item.IsSharedComponent,
                item.HasOtherVersionReference,
                item.IsOtherDassaultSoftware
            })
        };
        // The result is a 64-character uppercase hex string of the SHA-256 digest over the UTF-8
        // JSON.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(normalized))));
    }

    /// <summary>
    /// Anchored match for a braced GUID in 8-4-4-4-12 hex groups, accepting either letter case.
    /// </summary>
    [GeneratedRegex("^\\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\\}$", RegexOptions.CultureInvariant)]
    private static partial Regex ProductCodeRegex();
}
