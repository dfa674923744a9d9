/*
 * Turns a plan request into a residual repair plan with one item per candidate. The global
 * blockers are gathered first. Any blocker marks the plan Blocked, forces every item's disposition
 * to Blocked and prefixes each item's reason. Every candidate is still classified, so the
 * classifier's reason survives under the prefix. Otherwise, SelectDisposition maps the
 * classification and the candidate's risk and backup flags to a disposition.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Residual;

public sealed class ResidualPlanBuilder
{
    /// <summary>
    /// One classifier instance serves every candidate in every Build call.
    /// </summary>
    private readonly ResidualClassifier _classifier;

    public ResidualPlanBuilder(ResidualClassifier classifier)
        => _classifier = classifier;

    public ResidualRepairPlan Build(ResidualPlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var blockers = GlobalBlockers(request);
        var items = request.Candidates
            .Select(candidate => BuildItem(candidate, request.TargetVersion, blockers.Count > 0))
            .ToArray();

        return new ResidualRepairPlan
        {
            TargetVersion = request.TargetVersion,
            Status = blockers.Count == 0 ? ResidualPlanStatus.Ready : ResidualPlanStatus.Blocked,
            BlockingReasons = blockers,
            Items = items
        };
    }

    private ResidualPlanItem BuildItem(ResidualCandidate candidate, string targetVersion, bool globallyBlocked)
    {
        var classification = _classifier.Classify(candidate, targetVersion);
        // The global block overrides whatever disposition the classification would have produced.
        var disposition = globallyBlocked ? ResidualPlanDisposition.Blocked : SelectDisposition(candidate, classification.Classification);
        return new ResidualPlanItem(
            candidate.Id,
            candidate.RuleId,
            candidate.DisplayName,
            candidate.Target,
            candidate.Kind,
            candidate.RiskLevel,
            classification.Classification,
            disposition,
            disposition is ResidualPlanDisposition.Clean or ResidualPlanDisposition.Quarantine,
            candidate.BackupRequired,
            candidate.RollbackSupported,
            globallyBlocked ? "全局安全门禁未通过；" + classification.Reason : classification.Reason,
            candidate.Evidence.ToArray());
    }

    /// <summary>
    /// Only ConfirmedOrphan reaches the risk checks; the other classifications map straight to
    /// Preserve, ManualReview or Blocked. The risk comparison relies on the enum's numeric order.
    /// </summary>
    private static ResidualPlanDisposition SelectDisposition(ResidualCandidate candidate, OrphanClassification classification)
    {
        if (classification == OrphanClassification.NotOrphan)
        {
            return ResidualPlanDisposition.Preserve;
        }

        if (classification == OrphanClassification.LikelyOrphan)
        {
            return ResidualPlanDisposition.ManualReview;
        }

        if (classification == OrphanClassification.Uncertain)
        {
            return ResidualPlanDisposition.Blocked;
        }

        if (candidate.RiskLevel >= RiskLevel.High)
        {
            return ResidualPlanDisposition.Preserve;
        }

        // Medium risk needs all three flags. A medium candidate with BackupRequired false is
        // Blocked rather than Quarantined.
        if (candidate.RiskLevel == RiskLevel.Medium)
        {
            return candidate.BackupRequired && candidate.BackupCapabilityAvailable && candidate.RollbackSupported
                ? ResidualPlanDisposition.Quarantine
                : ResidualPlanDisposition.Blocked;
        }

        // Below Medium, a candidate that needs no backup is Clean whatever its capability flags.
        // For example, with BackupRequired true, capability available and rollback false, the
        // result is Blocked.
        return candidate.BackupRequired && (!candidate.BackupCapabilityAvailable || !candidate.RollbackSupported)
            ? ResidualPlanDisposition.Blocked
            : ResidualPlanDisposition.Clean;
    }

    /// <summary>
    /// Checks every condition and records each failed one, so the plan lists all blocking reasons,
    /// not just the first.
    /// </summary>
    private static List<string> GlobalBlockers(ResidualPlanRequest request)
    {
        var blockers = new List<string>();
        if (string.IsNullOrWhiteSpace(request.TargetVersion))
        {
            blockers.Add("未选择目标版本。");
        }

        if (!request.Phase3GatePassed)
        {
            blockers.Add("阶段三放行门禁未通过。");
        }

        if (!request.RuleLibraryHealthy)
        {
            blockers.Add("规则库不健康。");
        }

        if (request.RebootPending)
        {
            blockers.Add("系统存在待重启状态。");
        }

        return blockers;
    }
}
