/*
 * Five dispositions a residual plan can assign, from Clean to Blocked.
 */
namespace SWCleanFix.Core.Enums;

public enum ResidualPlanDisposition
{
    Clean,
    Quarantine,
    ManualReview,
    Preserve,
    Blocked
}
