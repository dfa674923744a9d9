/*
 * Four conclusions, separating waiting for a reboot from being blocked or needing manual review.
 */
namespace SWCleanFix.Core.Enums;

public enum InstallationReadinessConclusion
{
    Ready,
    ReadyAfterReboot,
    Blocked,
    ManualReviewRequired
}
