namespace SWCleanFix.Core.Models;

/// <summary>
/// Bound params for <c>lockedfiles-resume</c>.
/// </summary>
public sealed record LockedFileResumeRequest(
    string? ExpectedPlanFingerprint,
    string? ExpectedToolFingerprint,
    string? CurrentMachineName,
    bool RebootObserved,
    bool SandboxValidated);

public sealed record LockedFileResumeDecision(
    bool Allowed,
    IReadOnlyList<string> Blockers);
