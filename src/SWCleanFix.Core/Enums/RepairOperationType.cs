/*
 * Eleven repair operation kinds, covering backups, quarantine and restore, MSI actions and a
 * result rescan.
 */
namespace SWCleanFix.Core.Enums;

public enum RepairOperationType
{
    RegistryBackup,
    FileQuarantine,
    FileRestore,
    RegistryRestore,
    ServiceStateBackup,
    StartupItemBackup,
    SystemRestorePoint,
    DeepRepairBackup,
    MsiRepair,
    MsiUninstall,
    ResultRescan
}
