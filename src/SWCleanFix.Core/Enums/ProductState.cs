/*
 * Residual, Absent and Broken produce AnalysisService issues; Installed and Advertised count as
 * present.
 */
namespace SWCleanFix.Core.Enums;

public enum ProductState
{
    Unknown,
    Advertised,
    Absent,
    Installed,
    Broken,
    Residual,
    PartiallyConfigured,
    UpgradeReferenced
}
