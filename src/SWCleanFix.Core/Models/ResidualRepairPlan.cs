/*
 * Groups a plan's status, target version, blocking reasons and items; both collections default to
 * empty rather than null.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed class ResidualRepairPlan
{
    public ResidualPlanStatus Status { get; init; }

    public string TargetVersion { get; init; } = string.Empty;

    /// <summary>
    /// The property is init-only but the list itself stays mutable, so reasons can still be added
    /// after construction.
    /// </summary>
    public List<string> BlockingReasons { get; init; } = [];

    public IReadOnlyList<ResidualPlanItem> Items { get; init; } = Array.Empty<ResidualPlanItem>();
}
