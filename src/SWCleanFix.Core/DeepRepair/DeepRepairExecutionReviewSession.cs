/*
 * Turns an MSI remediation request into a sorted list of review items, records which items the
 * user ticks, and freezes that selection into one execution plan. The shared state is the set of
 * selected candidate ids, which can only change while no plan is locked. The expected call order
 * is SetSelected one or more times, then LockPlan, then CreateConfirmation. LockPlan checks every
 * selected backup location, evaluates the MSI plan again, and hands both fingerprints to the plan
 * builder. A confirmation can only be built from a locked plan, so it always carries that plan's
 * fingerprint, version, machine name and operation ids.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>
/// 维护风险审阅会话中的可选择集合。必须先锁定计划，
/// 确认对象才会接受包含相同计划指纹的批准记录。
/// </summary>
public sealed class DeepRepairExecutionReviewSession
{
    private readonly DeepRepairExecutionReviewPackage _package;
    private readonly string _machineName;
    /// <summary>
    /// The plan builder is given this same evaluator, so the review items and the locked plan are
    /// both judged by one evaluator instance.
    /// </summary>
    private readonly MsiRemediationEvaluator _evaluator;
    private readonly DeepRepairExecutionPlanBuilder _planBuilder;
    /// <summary>
    /// Ids match exactly, with case counting, and the set drops duplicate selections.
    /// </summary>
    private readonly HashSet<string> _selectedCandidateIds = new(StringComparer.Ordinal);

    public DeepRepairExecutionReviewSession(
        DeepRepairExecutionReviewPackage package,
        string machineName,
        MsiRemediationEvaluator? evaluator = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(package.RemediationRequest);
        if (string.IsNullOrWhiteSpace(machineName))
        {
            throw new ArgumentException("风险审阅会话必须绑定当前计算机。", nameof(machineName));
        }

        _package = package;
        // The name is trimmed before it is stored, so "  PC01 " is saved as "PC01" and that value
        // goes into the plan and the confirmation.
        _machineName = machineName.Trim();
        _evaluator = evaluator ?? new MsiRemediationEvaluator();
        _planBuilder = new DeepRepairExecutionPlanBuilder(_evaluator);
        var msiPlan = _evaluator.Evaluate(package.RemediationRequest);
        // Eligible MSI items are marked Critical and the rest High. A missing product code shows
        // as "—", and a missing backup path shows as "未提供". Items whose CanSelect is true sort
        // first, then by display name ignoring case.
        Items = msiPlan.Items
            .Select(item => new DeepRepairExecutionReviewItem(
                item.CandidateId,
                item.RuleId,
                item.DisplayName,
                item.ProductCode ?? "—",
                item.Disposition switch
                {
                    MsiRemediationDisposition.SupportedRepair => "MSI 修复",
                    MsiRemediationDisposition.SupportedUninstall => "MSI 卸载",
                    _ => item.Disposition.ToString(),
                },
                item.CommandEligible ? RiskLevel.Critical : RiskLevel.High,
                item.CommandEligible,
                package.BackupLocations.GetValueOrDefault(item.CandidateId) ?? "未提供",
                item.Reason))
            .OrderByDescending(item => item.CanSelect)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<DeepRepairExecutionReviewItem> Items { get; }
    /// <summary>
    /// Each read returns a new array copy, so callers cannot change the selection through it.
    /// </summary>
    public IReadOnlyCollection<string> SelectedCandidateIds => _selectedCandidateIds.ToArray();
    public DeepRepairExecutionPlan? LockedPlan { get; private set; }

    public void SetSelected(string candidateId, bool selected)
    {
        if (LockedPlan is not null)
        {
            throw new InvalidOperationException("执行计划已经锁定，不能再改变选择项。 ");
        }

        // SingleOrDefault also throws if two items share the same CandidateId.
        var item = Items.SingleOrDefault(value => string.Equals(value.CandidateId, candidateId, StringComparison.Ordinal))
            ?? throw new KeyNotFoundException("风险审阅项不存在：" + candidateId);
        // Only selecting is checked against CanSelect, so clearing an item that cannot be selected
        // just does nothing.
        if (selected && !item.CanSelect)
        {
            throw new InvalidOperationException("该项目不具备执行资格：" + candidateId);
        }

        if (selected)
        {
            _selectedCandidateIds.Add(item.CandidateId);
        }
        else
        {
            _selectedCandidateIds.Remove(item.CandidateId);
        }
    }

    public DeepRepairExecutionPlan LockPlan()
    {
        // Calling this again returns the same plan without rebuilding it, so the fingerprint never
        // changes once the plan is locked.
        if (LockedPlan is not null)
        {
            return LockedPlan;
        }

        if (_selectedCandidateIds.Count == 0)
        {
            throw new InvalidOperationException("默认不选择任何项目；必须由用户显式选择至少一项。 ");
        }

        // Every selected backup path is checked before any plan is built, and the first bad path
        // stops the lock.
        foreach (var candidateId in _selectedCandidateIds)
        {
            var backupLocation = _package.BackupLocations.GetValueOrDefault(candidateId);
            ValidateBackupLocation(candidateId, backupLocation);
        }

        // The MSI plan is evaluated again here instead of reusing the constructor's result, so the
        // builder gets the fingerprint of the current evaluation.
        var msiPlan = _evaluator.Evaluate(_package.RemediationRequest);
        var plan = _planBuilder.Build(new DeepRepairExecutionPlanRequest
        {
            TargetVersion = _package.RemediationRequest.TargetVersion,
            AuthorizedMachineName = _machineName,
            EvidenceFingerprint = _package.EvidenceFingerprint,
            ExpectedMsiPlanFingerprint = msiPlan.Fingerprint,
            RemediationRequest = _package.RemediationRequest,
            SelectedCandidateIds = _selectedCandidateIds.ToArray(),
        });
        // If the plan is not ready, LockedPlan stays null, so the user can still change the
        // selection and try to lock again.
        if (plan.Status != DeepRepairExecutionPlanStatus.ReadyForConfirmation)
        {
            throw new InvalidOperationException(string.Join("；", plan.Blockers));
        }

        LockedPlan = plan;
        return plan;
    }

    public DeepRepairExecutionConfirmation CreateConfirmation(bool userConfirmed, string confirmationText)
    {
        // Without a locked plan there is no fingerprint for the confirmation to bind to.
        var plan = LockedPlan ?? throw new InvalidOperationException("必须先锁定不可变执行计划。 ");
        return new DeepRepairExecutionConfirmation(
            plan.Fingerprint,
            plan.TargetVersion,
            plan.AuthorizedMachineName,
            userConfirmed,
            confirmationText,
            plan.Items.Select(item => item.OperationId).ToArray());
    }

    private static void ValidateBackupLocation(string candidateId, string? path)
    {
        // A rooted path that is not fully qualified, such as "\backup" or "C:backup", fails this
        // check.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new InvalidOperationException("选择项缺少本机绝对备份位置：" + candidateId);
        }

        // GetFullPath resolves ".." segments, so "C:\Windows\Temp\..\Installer" becomes
        // "C:\Windows\Installer" before the checks below.
        var full = Path.GetFullPath(path);
        // This rejects any normalized path that starts with two backslashes.
        if (full.StartsWith("\\\\", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("备份位置不能使用 UNC 网络路径：" + candidateId);
        }

        var protectedInstaller = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer"));
        protectedInstaller = protectedInstaller.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is added before the prefix test. So "C:\Windows\Installer\Old" is
        // rejected, while "C:\Windows\InstallerBackup" passes.
        if (string.Equals(full, protectedInstaller, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(protectedInstaller + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("禁止把 Windows Installer 缓存作为备份位置：" + candidateId);
        }
    }
}
