/*
 * Six kinds of deep-repair candidate, ending with Unknown.
 */
namespace SWCleanFix.Core.Enums;

public enum DeepRepairCandidateKind
{
    MissingUninstaller,
    MsiCacheMissing,
    InventoryConflict,
    OrphanService,
    LockedFile,
    Unknown
}
