namespace SWCleanFix.Core.Models;

/// <summary>
/// Contains the local operator authorization required before any uninstall command can be started.
/// </summary>
public sealed class UninstallExecutionAuthorizationRequest
{
    /// <summary>
    /// The required modifier forces callers to set Plan; the other members default to empty text or
    /// zero.
    /// </summary>
    public required UninstallPlan Plan { get; init; }

    public string ApprovedPlanFingerprint { get; init; } = string.Empty;

    public string ConfirmedTargetVersion { get; init; } = string.Empty;

    public int ConfirmedExecutionItemCount { get; init; }

    public string ConfirmationText { get; init; } = string.Empty;
}
