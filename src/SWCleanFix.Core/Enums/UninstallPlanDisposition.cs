/*
 * Four dispositions an uninstall plan can give: Include, Preserve, ManualReview or Blocked.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallPlanDisposition
{
    Include,
    Preserve,
    ManualReview,
    Blocked
}
