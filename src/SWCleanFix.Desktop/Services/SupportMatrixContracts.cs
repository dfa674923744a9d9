/*
 * Plain mutable classes describing a support matrix: a document with schema and product versions,
 * a status and release decision, and lists of scopes, evidence items, release scenarios and
 * blockers. Scopes and scenarios point to evidence by string ids that match SupportEvidence.Id;
 * nothing here checks that those ids exist.
 */
namespace SWCleanFix.Desktop.Services;

public sealed class SupportMatrixDocument
{
    public int SchemaVersion { get; set; }
    public string ProductVersion { get; set; } = string.Empty;
    public string MatrixStatus { get; set; } = string.Empty;
    public string PublicReleaseDecision { get; set; } = string.Empty;
    /// <summary>
    /// Lists start empty and strings start as empty strings, so an instance whose properties are
    /// never set holds no nulls.
    /// </summary>
    public List<SupportScope> Scopes { get; set; } = [];
    public List<SupportEvidence> Evidence { get; set; } = [];
    public List<ReleaseScenario> ReleaseScenarios { get; set; } = [];
    public List<string> ReleaseBlockers { get; set; } = [];
}

public sealed class SupportScope
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string NameZh { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string Classification { get; set; } = string.Empty;
    public string ScopeRuleId { get; set; } = string.Empty;
    /// <summary>
    /// Each entry is meant to equal the Id of a SupportEvidence in the document's Evidence list.
    /// </summary>
    public List<string> EvidenceIds { get; set; } = [];
    public string BoundaryZh { get; set; } = string.Empty;
    public string BoundaryEn { get; set; } = string.Empty;
}

public sealed class SupportEvidence
{
    public string Id { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
}

public sealed class ReleaseScenario
{
    public string Name { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    /// <summary>
    /// A single evidence id, unlike the list that SupportScope holds.
    /// </summary>
    public string EvidenceId { get; set; } = string.Empty;
}
