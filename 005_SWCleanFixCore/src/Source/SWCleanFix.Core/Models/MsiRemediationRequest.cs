using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record MsiRemediationRequest
{
    public string TargetVersion { get; init; } = string.Empty;

    public bool Phase3Completed { get; init; }
    public bool Phase4Completed { get; init; }

    public bool RuleLibraryHealthy { get; init; }
    public bool CriticalScanComplete { get; init; }

    public bool RebootPending { get; init; }
    public bool IsAdministrator { get; init; }

    public bool IsVirtualMachine { get; init; }
    public bool PhysicalMachineExecutionApproved { get; init; }
    public bool MsiexecTrusted { get; init; }
    public IReadOnlyList<MsiRemediationCandidate> Candidates { get; init; }
        = Array.Empty<MsiRemediationCandidate>();
}
