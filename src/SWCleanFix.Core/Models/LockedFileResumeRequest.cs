namespace SWCleanFix.Core.Models;

/// <summary>
/// Inputs checked before a locked-file continuation task resumes.
/// </summary>
public sealed record LockedFileResumeRequest(
    string? ExpectedPlanFingerprint,
    string? ExpectedToolFingerprint,
    string? CurrentMachineName,
    bool RebootObserved,
    bool SandboxValidated);

/// <summary>
/// Allowed is returned together with the reasons that blocked the resume.
/// </summary>
public sealed record LockedFileResumeDecision(
    bool Allowed,
    IReadOnlyList<string> Blockers);
