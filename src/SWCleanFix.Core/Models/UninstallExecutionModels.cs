/*
 * Immutable records for uninstall execution: the preparation outcome with its plan fingerprint and
 * required confirmation text, the confirmed request, step progress, and the final result with its
 * evidence directory.
 */
namespace SWCleanFix.Core.Models;

public sealed record UninstallExecutionPreparationResult(
    bool IsAuthorized,
    string? PlanFingerprint,
    string RequiredConfirmationText,
    IReadOnlyList<string> BlockingReasons,
    UninstallExecutionTask? Task);

public sealed record UninstallExecutionRequest(
    UninstallPlan Plan,
    string ApprovedPlanFingerprint,
    string ConfirmedTargetVersion,
    int ConfirmedExecutionItemCount,
    string ConfirmationText);

public sealed record UninstallExecutionProgress(
    int CompletedSteps,
    int TotalSteps,
    string Message);

public sealed record UninstallExecutionResult(
    UninstallExecutionTask? Task,
    string? EvidenceDirectory,
    IReadOnlyList<string> BlockingReasons)
{
    /// <summary>
    /// Derived only from whether a Task is present; there is no stored authorization flag.
    /// </summary>
    public bool WasAuthorized => Task is not null;
}
