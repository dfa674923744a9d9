/*
 * Three statuses of an MSI remediation plan: Ready, NoActionRequired or Blocked.
 */
namespace SWCleanFix.Core.Enums;

public enum MsiRemediationPlanStatus
{
    Ready,
    NoActionRequired,
    Blocked
}
