/*
 * Where an uninstall command came from, with None as the first value.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallCommandSource
{
    None,
    QuietUninstallString,
    UninstallString,
    MsiProductCode
}
