/*
 * Immutable value record grouping a process id, start time, executable details, publisher and two
 * flags.
 */
using System;

namespace SWCleanFix.Core.Residual;

public sealed record SyntheticProcessIdentity(
    int ProcessId,
    DateTime StartTimeUtc,
    string ExecutablePath,
    string ExecutableSha256,
    string Publisher,
    bool SignatureTrusted,
    bool CreatedByCurrentBatch);
