/*
 * Decides whether a plan item marked Preserve has to stay installed, based on its ownership and,
 * for shared components, its detected version against the plan's target.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

public static class UninstallPreservationPolicy
{
    /// <summary>
    /// Items that are not Preserve always return false. A shared component must remain when it has
    /// no detected version or belongs to another version, but not when it matches the target. A
    /// preserved core MSI (TargetVersion ownership) returns false.
    /// </summary>
    public static bool MustRemainInstalled(UninstallPlan plan, UninstallPlanItem item)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(item);

        if (item.Disposition != UninstallPlanDisposition.Preserve)
        {
            return false;
        }

        return item.Ownership switch
        {
            UninstallOwnership.OtherVersion => true,
            UninstallOwnership.ProtectedComponent => true,
            UninstallOwnership.OtherDassaultProduct => true,
            UninstallOwnership.SharedComponent => string.IsNullOrWhiteSpace(item.DetectedVersion) ||
                                                  !string.Equals(item.DetectedVersion, plan.TargetVersion, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }
}
