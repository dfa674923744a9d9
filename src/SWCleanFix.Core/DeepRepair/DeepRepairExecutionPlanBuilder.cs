/*
 * Turns a fresh MSI evaluation and an explicit list of candidate ids into an execution plan whose
 * fingerprint covers its bindings, items and blockers. Build collects blockers for bad bindings
 * and for each selected candidate. If any blocker exists, it empties the item list, so a Blocked
 * plan carries no items. The gate calls Build again at execution time and compares fingerprints,
 * so equal inputs must give identical output. For that reason ids are trimmed, deduplicated and
 * sorted ordinally.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>
/// 只从已重新评估且具备资格的 MSI 候选生成不可变、已显式绑定的执行计划。
/// </summary>
public sealed class DeepRepairExecutionPlanBuilder
{
    private readonly MsiRemediationEvaluator _evaluator;

    public DeepRepairExecutionPlanBuilder(MsiRemediationEvaluator? evaluator = null) => _evaluator = evaluator ?? new MsiRemediationEvaluator();

    public DeepRepairExecutionPlan Build(DeepRepairExecutionPlanRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.RemediationRequest);

        var blockers = new List<string>();
        // The MSI plan is evaluated here instead of being taken from the caller. Its fingerprint
        // must then equal the one the user reviewed.
        var msiPlan = _evaluator.Evaluate(request.RemediationRequest);
        if (string.IsNullOrWhiteSpace(request.TargetVersion) || !string.Equals(request.TargetVersion, request.RemediationRequest.TargetVersion, StringComparison.OrdinalIgnoreCase))
            blockers.Add("执行计划目标版本未与当前 MSI 诊断请求精确绑定。");
        if (string.IsNullOrWhiteSpace(request.AuthorizedMachineName)) blockers.Add("执行计划必须绑定授权计算机。");
        if (!DeepRepairExecutionPlanIntegrity.IsSha256(request.EvidenceFingerprint)) blockers.Add("阶段证据指纹不是有效 SHA256。");
        if (!DeepRepairExecutionPlanIntegrity.FixedHashEquals(msiPlan.Fingerprint, request.ExpectedMsiPlanFingerprint)) blockers.Add("当前 MSI 诊断计划与已审阅来源计划指纹不一致。");
        if (msiPlan.Status != MsiRemediationPlanStatus.Ready || !msiPlan.CommandGenerationAllowed) blockers.Add("当前 MSI 诊断计划未取得命令生成资格。");

        // A null selection counts as empty, and blank ids are dropped. The rest are trimmed, so "
        // A " and "A" count as duplicates in the next check.
        var selected = (request.SelectedCandidateIds ?? Array.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToArray();
        if (selected.Length == 0) blockers.Add("必须显式选择至少一个执行候选项。");
        if (selected.Distinct(StringComparer.Ordinal).Count() != selected.Length) blockers.Add("执行候选项不能重复选择。");
        // A duplicate candidate id anywhere in the MSI plan blocks the whole plan, even if that id
        // was not selected.
        if (msiPlan.Items.GroupBy(item => item.CandidateId, StringComparer.Ordinal).Any(group => group.Count() > 1)) blockers.Add("MSI 诊断计划包含重复候选编号。");

        var items = new List<DeepRepairExecutionPlanItem>();
        // Ordinal sorting makes the item order independent of the order in which ids were
        // selected.
        foreach (var candidateId in selected.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal))
        {
            var matches = msiPlan.Items.Where(candidate => string.Equals(candidate.CandidateId, candidateId, StringComparison.Ordinal)).Take(2).ToArray();
            if (matches.Length == 0) { blockers.Add("选择项不在当前 MSI 诊断计划中：" + candidateId); continue; }
            if (matches.Length > 1) { blockers.Add("选择项编号在当前 MSI 诊断计划中重复：" + candidateId); continue; }
            var candidate = matches[0];
            if (!candidate.CommandEligible || candidate.Disposition is not (MsiRemediationDisposition.SupportedRepair or MsiRemediationDisposition.SupportedUninstall)) { blockers.Add("选择项没有执行资格：" + candidateId); continue; }
            if (string.IsNullOrWhiteSpace(candidate.RuleId)) { blockers.Add("选择项缺少 RuleId：" + candidateId); continue; }
            // A candidate detected under a different version is rejected, so a plan never mixes
            // versions.
            if (!string.Equals(candidate.DetectedVersion, request.TargetVersion, StringComparison.OrdinalIgnoreCase)) { blockers.Add("选择项不属于目标版本 " + request.TargetVersion + "：" + candidateId); continue; }
            var action = candidate.Disposition == MsiRemediationDisposition.SupportedRepair ? DeepRepairExecutionAction.MsiRepair : DeepRepairExecutionAction.MsiUninstall;
            // Every item is marked Critical and stores the request's target version. A candidate
            // with no product code gets an empty one, which keeps the operation id and fingerprint
            // inputs stable.
            items.Add(new DeepRepairExecutionPlanItem(DeepRepairExecutionPlanIntegrity.OperationId(candidate, action), candidate.CandidateId, candidate.RuleId, candidate.DisplayName, request.TargetVersion, candidate.ProductCode ?? string.Empty, candidate.InstallContext, action, RiskLevel.Critical, candidate.Evidence));
        }

        var blockerArray = blockers.Distinct(StringComparer.Ordinal).ToArray();
        // Blocker messages are still kept, so a Blocked plan explains itself while offering
        // nothing to run.
        if (blockerArray.Length > 0) items.Clear();
        var status = blockerArray.Length == 0 ? DeepRepairExecutionPlanStatus.ReadyForConfirmation : DeepRepairExecutionPlanStatus.Blocked;
        var fingerprint = DeepRepairExecutionPlanIntegrity.ComputeFingerprint(request.TargetVersion, request.AuthorizedMachineName, request.EvidenceFingerprint, msiPlan.Fingerprint, status, items, blockerArray);
        // Only a ready plan gets a confirmation phrase, and it is derived from the final
        // fingerprint.
        var required = status == DeepRepairExecutionPlanStatus.ReadyForConfirmation ? DeepRepairExecutionPlanIntegrity.RequiredConfirmation(request.TargetVersion, fingerprint) : string.Empty;
        return new DeepRepairExecutionPlan(request.TargetVersion, request.AuthorizedMachineName, request.EvidenceFingerprint, msiPlan.Fingerprint, fingerprint, required, status, items, blockerArray);
    }
}
