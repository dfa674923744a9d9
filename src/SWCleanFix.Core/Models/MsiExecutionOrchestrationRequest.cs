/*
 * Bundles a deep-repair gate request with an evidence directory path, both defaulting to empty
 * values.
 */
namespace SWCleanFix.Core.Models;

public sealed record MsiExecutionOrchestrationRequest
{
    public DeepRepairExecutionGateRequest GateRequest { get; init; } = new();

    public string EvidenceDirectory { get; init; } = string.Empty;
}
