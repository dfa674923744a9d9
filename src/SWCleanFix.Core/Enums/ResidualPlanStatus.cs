/*
 * A residual plan is either Ready or Blocked, with no other state.
 */
namespace SWCleanFix.Core.Enums;

public enum ResidualPlanStatus
{
    Ready,
    Blocked
}
