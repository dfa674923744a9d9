/*
 * Sorts a residual candidate into NotOrphan, Uncertain, LikelyOrphan or ConfirmedOrphan for a
 * chosen target version, and pairs the result with a reason text. The checks run in a fixed order
 * and the first one that matches decides the result. Reasons to keep an item come before the
 * evidence checks. As a result, a protected candidate with no evidence comes out NotOrphan, not
 * Uncertain. ConfirmedOrphan is reached only when every earlier check passes.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Residual;

public sealed class ResidualClassifier
{
    public ResidualClassificationResult Classify(ResidualCandidate candidate, string targetVersion)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        if (string.IsNullOrWhiteSpace(targetVersion))
        {
            return Uncertain("未指定目标版本。");
        }

        if (candidate.IsProtectedData)
        {
            return NotOrphan("受保护的用户数据必须保留。");
        }

        if (candidate.IsSharedComponent)
        {
            return NotOrphan("共享组件必须保留。");
        }

        if (candidate.IsOtherDassaultSoftware)
        {
            return NotOrphan("其他 Dassault 产品必须保留。");
        }

        if (candidate.IsProtectedRoot)
        {
            return NotOrphan("受保护根路径或根注册表键禁止处理。");
        }

        if (candidate.HasOtherVersionReference)
        {
            return NotOrphan("仍被其他版本引用。");
        }

        if (candidate.TargetProductPresent)
        {
            return NotOrphan("目标产品仍存在，应优先使用正规卸载。");
        }

        // The flag and the list are checked separately. EvidenceComplete set to true with an empty
        // Evidence list still yields Uncertain.
        if (!candidate.RuleMatched
            || string.IsNullOrWhiteSpace(candidate.RuleId)
            || string.IsNullOrWhiteSpace(candidate.Target)
            || !candidate.PathBoundaryValidated
            || !candidate.EvidenceComplete
            || candidate.Evidence.Count == 0)
        {
            return Uncertain("规则、路径边界或证据不完整。");
        }

        // The match ignores case, so a detected "SW2022" matches a target "sw2022". The
        // exact-version evidence flag must also be set.
        if (!string.Equals(candidate.DetectedVersion, targetVersion, StringComparison.OrdinalIgnoreCase)
            || !candidate.HasExactTargetVersionEvidence)
        {
            return Uncertain("无法证明残留属于所选目标版本。");
        }

        // The version is proven here, but the item is not shown to be exclusive to it, so the
        // result is LikelyOrphan.
        if (!candidate.IsExclusiveToTargetVersion)
        {
            return new ResidualClassificationResult(
                OrphanClassification.LikelyOrphan,
                "已匹配目标版本，但缺少版本专属且无共享引用的充分证明。");
        }

        return new ResidualClassificationResult(
            OrphanClassification.ConfirmedOrphan,
            "目标产品已不存在，规则、版本归属、路径边界和专属性证据完整。");
    }

    private static ResidualClassificationResult Uncertain(string reason)
        => new(OrphanClassification.Uncertain, reason);

    private static ResidualClassificationResult NotOrphan(string reason)
        => new(OrphanClassification.NotOrphan, reason);
}
