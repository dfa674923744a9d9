/*
 * Bundles a plan and its confirmation with the current remediation request, evidence fingerprint
 * and machine name for one gate check.
 */
namespace SWCleanFix.Core.Models;

public sealed record DeepRepairExecutionGateRequest
{
    /// <summary>
    /// Plan and Confirmation start as null, so callers must set both.
    /// </summary>
    public DeepRepairExecutionPlan Plan { get; init; } = null!;

    public DeepRepairExecutionConfirmation Confirmation { get; init; } = null!;

    public MsiRemediationRequest CurrentRemediationRequest { get; init; } = new();

    public string CurrentEvidenceFingerprint { get; init; } = string.Empty;

    public string CurrentMachineName { get; init; } = string.Empty;
}
