/*
 * Immutable records for running an external command with a time limit, for its captured output and
 * exit state, and for reporting whether a restore point was created.
 */
using System.Collections.Generic;

namespace SWCleanFix.Core.Models;

public sealed record SystemRestorePointResult(
    string TaskId,
    string OperationId,
    bool Created,
    string Message);

public sealed record CommandExecutionRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    TimeSpan Timeout);

public sealed record CommandExecutionResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut);
