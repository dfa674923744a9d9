/*
 * Outcome of checking an uninstall command; it counts as trusted exactly when its status is Valid.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record UninstallCommandTrustResult(
    UninstallCommandValidationStatus Status,
    string Reason,
    IReadOnlyList<string> Evidence)
{
    public bool IsTrusted => Status == UninstallCommandValidationStatus.Valid;
}
