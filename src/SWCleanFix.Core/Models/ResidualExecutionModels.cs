/*
 * Data shapes that carry a residual repair run from input to outcome: an execution request pairs a
 * plan snapshot with an approved fingerprint and confirmation text, a report request gathers
 * per-item results and protected inventories, and the finished report and result come back with
 * counts, errors and blocking reasons. Every type here holds data only and has no behaviour of its
 * own.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// All members are init-only, so a request is fixed once built; collections default to empty arrays
/// and Plan to a fresh plan, so a caller that sets nothing still sees non-null values.
/// </summary>
public sealed class ResidualExecutionReportRequest
{
    public string RunId { get; init; } = string.Empty;
    public string TargetVersion { get; init; } = string.Empty;
    public ResidualRepairPlan Plan { get; init; } = new();
    public IReadOnlyList<ResidualExecutionItemResult> Results { get; init; } = Array.Empty<ResidualExecutionItemResult>();
    public bool RescanCompleted { get; init; }
    /// <summary>
    /// The before and after inventories travel side by side so one report can hold both states of
    /// the protected entries.
    /// </summary>
    public IReadOnlyList<ProtectedInventoryEntry> ProtectedInventoryBefore { get; init; } = Array.Empty<ProtectedInventoryEntry>();
    public IReadOnlyList<ProtectedInventoryEntry> ProtectedInventoryAfter { get; init; } = Array.Empty<ProtectedInventoryEntry>();
    public bool RebootRequired { get; init; }
}

public sealed class ResidualExecutionReport
{
    public string RunId { get; init; } = string.Empty;
    public string TargetVersion { get; init; } = string.Empty;
    /// <summary>
    /// Status, counts and lists are set by whoever builds the report; nothing in this type derives
    /// them from Items.
    /// </summary>
    public ResidualExecutionReportStatus Status { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public bool RescanCompleted { get; init; }
    /// <summary>
    /// This flag is stored as given and is not recomputed from the two inventory lists below.
    /// </summary>
    public bool ProtectedInventoryUnchanged { get; init; }
    public bool RebootRequired { get; init; }
    public int Succeeded { get; init; }
    public int Skipped { get; init; }
    public int Failed { get; init; }
    public int Protected { get; init; }
    public int WaitingForReboot { get; init; }
    public IReadOnlyList<string> ValidationErrors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<ResidualExecutionItemResult> Items { get; init; } = Array.Empty<ResidualExecutionItemResult>();
    public IReadOnlyList<ProtectedInventoryEntry> ProtectedInventoryBefore { get; init; } = Array.Empty<ProtectedInventoryEntry>();
    public IReadOnlyList<ProtectedInventoryEntry> ProtectedInventoryAfter { get; init; } = Array.Empty<ProtectedInventoryEntry>();
}

/// <summary>
/// Keeps the plan together with the candidates it was built from, so both are handed on as one
/// value.
/// </summary>
public sealed record ResidualPlanSnapshot(
    ResidualRepairPlan Plan,
    IReadOnlyList<ResidualCandidate> Candidates);

/// <summary>
/// The fingerprint and confirmation text are plain strings here; this record does no checking of
/// them.
/// </summary>
public sealed record ResidualExecutionRequest(
    ResidualPlanSnapshot Snapshot,
    string ApprovedPlanFingerprint,
    string ConfirmationText);

public sealed record ResidualExecutionProgress(
    int CompletedItems,
    int TotalItems,
    string Message);

/// <summary>
/// BlockingReasons sits beside the report, so a result can carry both an evidence directory and
/// reasons why work was held back.
/// </summary>
public sealed record ResidualExecutionResult(
    string TaskId,
    string EvidenceDirectory,
    ResidualExecutionReport Report,
    IReadOnlyList<string> BlockingReasons);
