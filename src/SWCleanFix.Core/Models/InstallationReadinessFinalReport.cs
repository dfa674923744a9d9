/*
 * Immutable record for the final installation-readiness verdict on a target version. It carries
 * the conclusion, fingerprint and creation time, plus flags, summary and disclaimer text. It also
 * lists blockers, residual risks, next steps, stage dependencies, findings, candidate
 * classifications, repair sources and protected items.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record InstallationReadinessFinalReport
{
    public string TargetVersion { get; init; } = string.Empty;

    public InstallationReadinessConclusion Conclusion { get; init; }

    public string Fingerprint { get; init; } = string.Empty;

    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Defaults to true, so a report built without setting it is marked diagnostic-only.
    /// </summary>
    public bool DiagnosticOnly { get; init; } = true;

    /// <summary>
    /// Defaults to false, so permission to proceed has to be set explicitly.
    /// </summary>
    public bool InstallationMayProceed { get; init; }

    public bool ProtectedInventoryUnchanged { get; init; }

    public string Summary { get; init; } = string.Empty;

    public string Disclaimer { get; init; } = string.Empty;

    /// <summary>
    /// The collections start empty rather than null, so readers can enumerate them without null
    /// checks unless an initializer assigns null.
    /// </summary>
    public IReadOnlyList<string> Blockers { get; init; } = [];

    public IReadOnlyList<string> ResidualRisks { get; init; } = [];

    public IReadOnlyList<string> NextSteps { get; init; } = [];

    public IReadOnlyDictionary<string, bool> StageDependencies { get; init; } = new Dictionary<string, bool>();

    public IReadOnlyList<InstallationReadinessFinding> Findings { get; init; } = [];

    public IReadOnlyList<InstallationReadinessCandidateSummary> CandidateClassifications { get; init; } = [];

    public IReadOnlyList<string> SupportedRepairSources { get; init; } = [];

    public IReadOnlyList<ProtectedInventoryEntry> ProtectedItems { get; init; } = [];
}
