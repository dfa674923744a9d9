/*
 * Registry hive a target lives in: current user or local machine.
 */
namespace SWCleanFix.Core.Enums;

public enum RegistryHiveTarget
{
    CurrentUser,
    LocalMachine
}
