/*
 * Five statuses for one readiness finding, from Clear to ManualReview.
 */
namespace SWCleanFix.Core.Enums;

public enum InstallationReadinessFindingStatus
{
    Clear,
    Preserved,
    RebootRequired,
    Blocked,
    ManualReview
}
