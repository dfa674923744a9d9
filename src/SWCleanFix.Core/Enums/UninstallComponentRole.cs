/*
 * Twelve roles an uninstall component can have, from Extension to Other.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallComponentRole
{
    Extension,
    Simulation,
    Cam,
    Visualize,
    Composer,
    Electrical,
    MainProduct,
    EDrawings,
    InstallationManager,
    BackgroundComponent,
    SharedComponent,
    Other
}
