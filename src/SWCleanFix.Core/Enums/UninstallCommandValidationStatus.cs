/*
 * Four results of validating an uninstall command, including one that needs external trust
 * verification.
 */
namespace SWCleanFix.Core.Enums;

public enum UninstallCommandValidationStatus
{
    Valid,
    RequiresExternalTrustVerification,
    Missing,
    Rejected
}
