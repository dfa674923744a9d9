/*
 * Immutable result records for one run of Windows Installer executions. The run record carries the
 * overall status, the fingerprints of the plan and authorization it ran under, start and end
 * times, blockers and a summary log path. It holds one operation record per command, with the
 * executable, arguments, log paths, captured output and assessment. Strings and lists default to
 * empty rather than null.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiExecutionOrchestrationResult
{
    public MsiExecutionRunStatus Status { get; init; }
    public string PlanFingerprint { get; init; } = string.Empty;
    public string AuthorizationFingerprint { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset CompletedAt { get; init; }
    public IReadOnlyList<MsiExecutionOperationResult> Operations { get; init; } = [];
    public IReadOnlyList<string> Blockers { get; init; } = [];
    public string SummaryLogPath { get; init; } = string.Empty;
}

public sealed record MsiExecutionOperationResult
{
    public string OperationId { get; init; } = string.Empty;
    public string CandidateId { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public DeepRepairExecutionAction Action { get; init; }
    public string? ProductCode { get; init; }
    public string ExecutablePath { get; init; } = string.Empty;
    public IReadOnlyList<string> Arguments { get; init; } = [];
    public string InstallerLogPath { get; init; } = string.Empty;
    public string ExecutionLogPath { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset CompletedAt { get; init; }
    /// <summary>
    /// Defaults to null despite the non-nullable type, so whoever creates the record must set it.
    /// </summary>
    public MsiExecutionAssessment Assessment { get; init; } = null!;
    public string StandardOutput { get; init; } = string.Empty;
    public string StandardError { get; init; } = string.Empty;
}
