/*
 * Six actions an issue can recommend, declared from None to Clean.
 */
namespace SWCleanFix.Core.Enums;

public enum RecommendedAction
{
    None,
    Preserve,
    Review,
    RegularUninstall,
    BackupThenQuarantine,
    Clean
}
