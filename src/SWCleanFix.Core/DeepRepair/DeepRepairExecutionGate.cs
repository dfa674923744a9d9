/*
 * Decides whether a deep-repair plan that was built earlier and confirmed by the user may run now.
 * Authorize records every failed check as a blocker message rather than stopping at the first one.
 * The checks cover the plan's state and fingerprint, its machine, target version and evidence
 * bindings, a fresh MSI evaluation, a full rebuild that must reproduce the same fingerprint,
 * per-item rechecks and the user's confirmation. Only when no distinct blocker remains does it
 * return Authorized, together with the sorted operation ids and an authorization hash.
 */
using System.Text.Json;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>
/// 核心安全门：重新评估 MSI 资格和已审阅执行计划，调用方不能绕过重建。
/// </summary>
public sealed class DeepRepairExecutionGate
{
    /// <summary>
    /// Passed on to the rebuild builder, so the gate's own evaluation and the rebuild use the same
    /// evaluator.
    /// </summary>
    private readonly MsiRemediationEvaluator _evaluator;

    public DeepRepairExecutionGate(MsiRemediationEvaluator? evaluator = null) => _evaluator = evaluator ?? new MsiRemediationEvaluator();

    /// <summary>
    /// Only null request parts throw. Every other failure becomes a blocker message, so one call
    /// reports all reasons together.
    /// </summary>
    public DeepRepairExecutionGateDecision Authorize(DeepRepairExecutionGateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Plan);
        ArgumentNullException.ThrowIfNull(request.Confirmation);
        ArgumentNullException.ThrowIfNull(request.CurrentRemediationRequest);

        var blockers = new List<string>();
        var plan = request.Plan;
        var confirmation = request.Confirmation;
        if (plan.Status != DeepRepairExecutionPlanStatus.ReadyForConfirmation || plan.Items.Count == 0)
            blockers.Add("执行计划未处于等待确认状态。");
        // Recomputes the fingerprint from the plan's own fields. Any change to the items, status,
        // blockers or bindings after building fails here, as does a fingerprint that is not 64 hex
        // characters.
        if (!DeepRepairExecutionPlanIntegrity.FixedHashEquals(plan.Fingerprint, DeepRepairExecutionPlanIntegrity.ComputeFingerprint(plan)))
            blockers.Add("执行计划完整性指纹无效。");
        // The expected phrase contains the first 12 fingerprint characters. A phrase taken from
        // another plan with the same target version therefore does not match. The IsSha256 test
        // runs first, so RequiredConfirmation never receives a short string.
        if (!DeepRepairExecutionPlanIntegrity.IsSha256(plan.Fingerprint) || !string.Equals(plan.RequiredConfirmation, DeepRepairExecutionPlanIntegrity.RequiredConfirmation(plan.TargetVersion, plan.Fingerprint), StringComparison.Ordinal))
            blockers.Add("执行计划确认短语与计划指纹不一致。");
        if (!string.Equals(plan.TargetVersion, request.CurrentRemediationRequest.TargetVersion, StringComparison.OrdinalIgnoreCase))
            blockers.Add("执行时目标版本与已授权计划不一致。");
        if (!string.Equals(plan.AuthorizedMachineName, request.CurrentMachineName, StringComparison.OrdinalIgnoreCase))
            blockers.Add("执行计划不能在其他计算机上使用。");
        if (!DeepRepairExecutionPlanIntegrity.FixedHashEquals(plan.EvidenceFingerprint, request.CurrentEvidenceFingerprint))
            blockers.Add("执行时阶段证据已变化。");

        // Evaluates the machine's current MSI state instead of trusting the stored plan, because
        // installed products may have changed since confirmation.
        var currentMsi = _evaluator.Evaluate(request.CurrentRemediationRequest);
        if (currentMsi.Status != MsiRemediationPlanStatus.Ready || !currentMsi.CommandGenerationAllowed)
            blockers.AddRange(currentMsi.Blockers.Count > 0 ? currentMsi.Blockers : ["执行时 MSI 诊断计划不再具备执行资格。"]);
        if (!DeepRepairExecutionPlanIntegrity.FixedHashEquals(plan.SourcePlanFingerprint, currentMsi.Fingerprint))
            blockers.Add("执行时 MSI 诊断计划已变化。");

        // The rebuild uses the current machine name and evidence fingerprint, and both feed the
        // plan fingerprint. Any drift from the stored plan therefore yields a different rebuilt
        // fingerprint, even when every item is unchanged.
        var rebuilt = new DeepRepairExecutionPlanBuilder(_evaluator).Build(new DeepRepairExecutionPlanRequest
        {
            TargetVersion = plan.TargetVersion,
            AuthorizedMachineName = request.CurrentMachineName,
            EvidenceFingerprint = request.CurrentEvidenceFingerprint,
            ExpectedMsiPlanFingerprint = currentMsi.Fingerprint,
            RemediationRequest = request.CurrentRemediationRequest,
            SelectedCandidateIds = plan.Items.Select(item => item.CandidateId).ToArray()
        });
        if (rebuilt.Status != DeepRepairExecutionPlanStatus.ReadyForConfirmation || !DeepRepairExecutionPlanIntegrity.FixedHashEquals(plan.Fingerprint, rebuilt.Fingerprint))
            blockers.Add("执行时重新生成的不可变计划与已确认计划不一致。");

        // Catches a candidate whose identity or eligibility changed while the overall MSI plan
        // still looks ready.
        ValidateCurrentItems(plan, currentMsi, blockers);
        if (!confirmation.UserConfirmed)
            blockers.Add("用户尚未显式确认执行计划。");
        if (!DeepRepairExecutionPlanIntegrity.FixedHashEquals(confirmation.PlanFingerprint, plan.Fingerprint))
            blockers.Add("用户确认未绑定当前执行计划指纹。");
        if (!string.Equals(confirmation.TargetVersion, plan.TargetVersion, StringComparison.OrdinalIgnoreCase))
            blockers.Add("用户确认未绑定当前目标版本。");
        if (!string.Equals(confirmation.AuthorizedMachineName, plan.AuthorizedMachineName, StringComparison.OrdinalIgnoreCase))
            blockers.Add("用户确认未绑定授权计算机。");
        if (!string.Equals(confirmation.ConfirmationText, plan.RequiredConfirmation, StringComparison.Ordinal))
            blockers.Add("用户确认短语不正确。");
        // The user must have confirmed exactly the planned operations, in any order. A duplicate
        // on either side fails the check.
        if (!SameOperations(confirmation.OperationIds, plan.Items.Select(item => item.OperationId)))
            blockers.Add("用户确认的操作集合与执行计划不一致。");

        // Several checks can add the same message, so duplicates are removed before the count
        // decides the status.
        var distinctBlockers = blockers.Distinct(StringComparer.Ordinal).ToArray();
        var operations = distinctBlockers.Length == 0
            ? plan.Items.Select(item => item.OperationId).OrderBy(id => id, StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        // Binds the authorization to this exact state by joining the plan fingerprint, MSI
        // fingerprint, evidence fingerprint, machine name and operation ids. For example,
        // operations [P5-OP-B, P5-OP-A] join as "P5-OP-A;P5-OP-B" because they were sorted first.
        var authorization = distinctBlockers.Length == 0
            ? DeepRepairExecutionPlanIntegrity.Hash(string.Join("|", plan.Fingerprint, currentMsi.Fingerprint, request.CurrentEvidenceFingerprint, request.CurrentMachineName, string.Join(";", operations)))
            : string.Empty;
        return new DeepRepairExecutionGateDecision(distinctBlockers.Length == 0 ? DeepRepairExecutionGateStatus.Authorized : DeepRepairExecutionGateStatus.Blocked, plan.Fingerprint, authorization, operations, distinctBlockers);
    }

    /// <summary>
    /// Each planned item needs exactly one current candidate with its id; Take(2) is enough to tell
    /// none, one and several apart. That candidate must still be eligible, and its disposition must
    /// match the planned action (MsiRepair needs SupportedRepair, anything else needs
    /// SupportedUninstall). Its rule, product code and version must also be unchanged.
    /// </summary>
    private static void ValidateCurrentItems(DeepRepairExecutionPlan plan, MsiRemediationPlan current, ICollection<string> blockers)
    {
        foreach (var planned in plan.Items)
        {
            var matches = current.Items.Where(candidate => string.Equals(candidate.CandidateId, planned.CandidateId, StringComparison.Ordinal)).Take(2).ToArray();
            if (matches.Length != 1) { blockers.Add("执行时选择项缺失或编号重复：" + planned.CandidateId); continue; }
            var candidate = matches[0];
            var expected = planned.Action == DeepRepairExecutionAction.MsiRepair ? MsiRemediationDisposition.SupportedRepair : MsiRemediationDisposition.SupportedUninstall;
            if (!candidate.CommandEligible || candidate.Disposition != expected || !string.Equals(candidate.RuleId, planned.RuleId, StringComparison.Ordinal) || !string.Equals(candidate.ProductCode, planned.ProductCode, StringComparison.OrdinalIgnoreCase) || !string.Equals(candidate.DetectedVersion, planned.TargetVersion, StringComparison.OrdinalIgnoreCase))
                blockers.Add("执行时选择项身份或资格已变化：" + planned.CandidateId);
        }
    }

    /// <summary>
    /// Returns true when neither side has duplicates and both hold the same ids. For example, [a,b]
    /// against [b,a] is true, while [a,a] against [a] is false.
    /// </summary>
    private static bool SameOperations(IEnumerable<string> left, IEnumerable<string> right)
    {
        var leftIds = left.ToArray();
        var rightIds = right.ToArray();
        return leftIds.Length == leftIds.Distinct(StringComparer.Ordinal).Count() && rightIds.Length == rightIds.Distinct(StringComparer.Ordinal).Count() &&
            leftIds.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(rightIds.OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal);
    }
}
