/*
 * Six ownership classes, placing a component with the target version or elsewhere.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallOwnership
{
    TargetVersion,
    OtherVersion,
    SharedComponent,
    ProtectedComponent,
    OtherDassaultProduct,
    Unknown
}
