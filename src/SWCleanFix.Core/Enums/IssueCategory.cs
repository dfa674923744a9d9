/*
 * Issue categories. AnalysisService counts InstallationBlocker and RebootRequired as blockers, and
 * residue, SharedComponent and ManualReview as warnings.
 */
namespace SWCleanFix.Core.Enums;

public enum IssueCategory
{
    NormalInstallation,
    RegularUninstallAvailable,
    FileSystemResidue,
    RegistryResidue,
    ProtectedUserData,
    SharedComponent,
    OtherDassaultSoftware,
    RebootRequired,
    InstallationBlocker,
    ManualReview,
    HomeFolder,
    MsiCacheResidual,
    InstallSourceMissing
}
