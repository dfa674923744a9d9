/*
 * Holds the mutable state of one uninstall execution task and its steps, where each step records a
 * command, its fingerprint and SHA-256 values, and the results of running it. The task owns its
 * Steps list, and every property has a public setter, so both classes can be filled from stored
 * values. Identifiers and timestamps get defaults at construction.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// Represents an authorized, resumable execution task for a final uninstall plan.
/// </summary>
public sealed class UninstallExecutionTask
{
    /// <summary>
    /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so each new task gets its
    /// own id; an assigned value replaces it.
    /// </summary>
    public string TaskId { get; set; } = Guid.NewGuid().ToString("N");

    public string PlanId { get; set; } = string.Empty;

    public string PlanFingerprint { get; set; } = string.Empty;

    public string TargetVersion { get; set; } = string.Empty;

    public string AuthorizedMachineName { get; set; } = string.Empty;

    /// <summary>
    /// Each of these three timestamps reads the clock separately at construction, so they start
    /// nearly equal until assigned.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset AuthorizedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public UninstallExecutionTaskStatus Status { get; set; }

    public string? PreparationEvidencePath { get; set; }

    public string? ExecutionEvidencePath { get; set; }

    public string? StopReason { get; set; }

    /// <summary>
    /// Starts empty, never null, so steps can be added without a null check.
    /// </summary>
    public List<UninstallExecutionStep> Steps { get; set; } = [];
}

/// <summary>
/// Represents one normalized product operation within an authorized execution task.
/// </summary>
public sealed class UninstallExecutionStep
{
    /// <summary>
    /// Generated the same way as TaskId, independently for each step.
    /// </summary>
    public string StepId { get; set; } = Guid.NewGuid().ToString("N");

    public int Sequence { get; set; }

    public string ProductId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string? DetectedVersion { get; set; }

    public UninstallCommandSource CommandSource { get; set; }

    public string? ProductCode { get; set; }

    public string ExecutablePath { get; set; } = string.Empty;

    public string Arguments { get; set; } = string.Empty;

    public string CommandFingerprint { get; set; } = string.Empty;

    public string? SupportFilePath { get; set; }

    public string? SupportFileSha256 { get; set; }

    public string ExecutableSha256 { get; set; } = string.Empty;

    public string? LogPath { get; set; }

    public string? StandardOutputSummary { get; set; }

    public string? StandardErrorSummary { get; set; }

    public UninstallExecutionStepStatus Status { get; set; }

    /// <summary>
    /// Null means no exit code is recorded, which keeps it distinct from an exit code of 0.
    /// </summary>
    public int? ExitCode { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }

    public bool RescanConfirmedAbsent { get; set; }

    public bool CommandWasStarted { get; set; }
}
