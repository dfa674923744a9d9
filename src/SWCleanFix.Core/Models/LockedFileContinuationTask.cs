/*
 * Holds the state of one locked-file continuation task. Identity, fingerprint and path fields are
 * init-only and fixed when the object is created. Status, counters, flags and the update time are
 * settable and change as the task proceeds, and each status change can be recorded as a
 * transition.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record LockedFileContinuationTransition(
    LockedFileContinuationStatus From,
    LockedFileContinuationStatus To,
    DateTimeOffset ChangedAt,
    string Reason);

public sealed class LockedFileContinuationTask
{
    public string TaskId { get; init; } = string.Empty;
    public string PlanFingerprint { get; init; } = string.Empty;
    public string ToolFingerprint { get; init; } = string.Empty;
    public string AuthorizedMachineName { get; init; } = string.Empty;
    public string FixedSandboxRoot { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    public string BackupPath { get; init; } = string.Empty;
    public string QuarantinePath { get; init; } = string.Empty;
    public string ContentSha256 { get; init; } = string.Empty;
    /// <summary>
    /// The property is init-only, but the list itself stays mutable, so transitions can still be
    /// appended later.
    /// </summary>
    public List<LockedFileContinuationTransition> History { get; init; } = [];
    /// <summary>
    /// Nothing here links Status to History, so the two must be kept in step.
    /// </summary>
    public LockedFileContinuationStatus Status { get; set; }
    public int PreparationCount { get; set; }
    public int LockProbeCount { get; set; }
    public int ResumeCount { get; set; }
    public int ValidationCount { get; set; }
    public bool TargetWasLocked { get; set; }
    public bool TargetMovedToQuarantine { get; set; }
    public bool ValidationSucceeded { get; set; }
    public DateTimeOffset PreparedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; set; }
}
