/*
 * Records describing a registry residual plan, where each root key carries its hive, view, rule,
 * disposition and candidate ids, and the plan exposes the subset marked for quarantine.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Residual;

public sealed record RegistryResidualRoot(RegistryHiveTarget Hive, RegistryViewTarget View, string KeyPath, string RuleId, ResidualPlanDisposition Disposition, bool IsSensitive, int CandidateCount, IReadOnlyList<string> CandidateIds, string Reason)
{
    /// <summary>
    /// Any hive other than CurrentUser is shown with the HKLM prefix.
    /// </summary>
    public string RegistryPath => (Hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM") + "\\" + KeyPath;
}

public sealed record RegistryResidualRootPlan(string TargetVersion, ResidualPlanStatus Status, IReadOnlyList<string> BlockingReasons, IReadOnlyList<RegistryResidualRoot> Roots)
{
    /// <summary>
    /// A new array is built on every access, keeping only Quarantine roots in their original order.
    /// </summary>
    public IReadOnlyList<RegistryResidualRoot> ExecutionRoots => Roots.Where(item => item.Disposition == ResidualPlanDisposition.Quarantine).ToArray();
}
