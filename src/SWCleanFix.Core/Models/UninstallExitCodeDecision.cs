using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// Describes how the controlled execution workflow must treat a process exit code.
/// </summary>
public sealed record UninstallExitCodeDecision(
    int ExitCode,
    UninstallExecutionOutcome Outcome,
    bool StopPlan,
    bool RequiresReboot,
    string Message);
