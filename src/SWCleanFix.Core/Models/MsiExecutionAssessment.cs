/*
 * An immutable record pairs an MSI exit code with its interpreted outcome flags.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiExecutionAssessment(
    int ExitCode,
    MsiExecutionOutcome Outcome,
    bool Succeeded,
    bool RebootRequired,
    bool Retryable,
    string Message);
