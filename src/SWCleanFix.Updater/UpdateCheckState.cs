/*
 * Lists the five outcomes an update check can report.
 */
namespace SWCleanFix.Updater;

public enum UpdateCheckState
{
    Disabled,
    NotConfigured,
    Available,
    Rejected,
    Unavailable
}
