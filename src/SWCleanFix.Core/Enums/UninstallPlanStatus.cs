/*
 * Three statuses of an uninstall plan: Ready, RequiresReview or Blocked.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallPlanStatus
{
    Ready,
    RequiresReview,
    Blocked
}
