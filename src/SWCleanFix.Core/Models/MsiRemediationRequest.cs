/*
 * Carries the inputs for remediation planning: the target version, phase and health flags,
 * environment facts and the candidates to evaluate.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiRemediationRequest
{
    public string TargetVersion { get; init; } = string.Empty;

    public bool Phase3Completed { get; init; }
    public bool Phase4Completed { get; init; }

    public bool RuleLibraryHealthy { get; init; }
    /// <summary>
    /// Unlike the init-only properties above, this flag and the ones below have public setters, so
    /// they can change after construction.
    /// </summary>
    public bool CriticalScanComplete { get; set; }

    public bool RebootPending { get; set; }
    public bool IsAdministrator { get; set; }

    public bool IsVirtualMachine { get; set; }
    public bool PhysicalMachineExecutionApproved { get; set; }
    public bool MsiexecTrusted { get; set; }
    public IReadOnlyList<MsiRemediationCandidate> Candidates { get; init; }
        = Array.Empty<MsiRemediationCandidate>();
}
