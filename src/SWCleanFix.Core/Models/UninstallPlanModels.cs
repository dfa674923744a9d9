/*
 * Mutable models for an uninstall plan: a request carrying a target version and detected products,
 * and a plan whose items each record ownership, disposition, role, order and a candidate uninstall
 * command.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed class UninstallPlanRequest
{
    public string? TargetVersion { get; set; }
    /// <summary>
    /// Defaults to an empty array, so enumeration works before any products are assigned.
    /// </summary>
    public IReadOnlyCollection<InstalledProduct> Products { get; set; } = Array.Empty<InstalledProduct>();
}

public sealed class UninstallPlan
{
    /// <summary>
    /// Each new plan gets a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string PlanId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? TargetVersion { get; set; }
    public UninstallPlanStatus Status { get; set; }
    /// <summary>
    /// Rebuilt on every read into a new array that keeps only Include items, sorted by Sequence.
    /// OrderBy is stable, so items with equal Sequence keep their order in Items. For example,
    /// Include items with Sequence 2 and 1 come back as 1, 2.
    /// </summary>
    public IReadOnlyList<UninstallPlanItem> ExecutionItems =>
        Items
            .Where(item => item.Disposition == UninstallPlanDisposition.Include)
            .OrderBy(item => item.Sequence)
            .ToArray();
    public List<string> BlockingReasons { get; set; } = new();
    public List<UninstallPlanItem> Items { get; set; } = new();
}

public sealed class UninstallPlanItem
{
    public string ProductId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? DisplayVersion { get; set; }
    public string? DetectedVersion { get; set; }
    public string? ProductCode { get; set; }
    public UninstallOwnership Ownership { get; set; }
    public UninstallPlanDisposition Disposition { get; set; }
    public UninstallComponentRole Role { get; set; }
    public string Reason { get; set; } = string.Empty;
    public int Sequence { get; set; }
    public UninstallCommandCandidate Command { get; set; } = new();
}

public sealed class UninstallCommandCandidate
{
    public UninstallCommandSource Source { get; set; }
    public UninstallCommandValidationStatus ValidationStatus { get; set; }
    public string? ExecutablePath { get; set; }
    public string? ProductCode { get; set; }
    public string Arguments { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public List<string> TrustEvidence { get; set; } = new();
}
