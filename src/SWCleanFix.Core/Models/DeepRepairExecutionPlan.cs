/*
 * Data shapes for a deep repair execution plan: a request naming the target version, authorized
 * machine, two fingerprints, a remediation request and selected candidate ids; the resulting plan
 * with its items and blockers; and a confirmation that points back at a plan through its
 * fingerprint, target version, machine name and operation ids. Plan, item and confirmation expose
 * only getters and are built solely through constructors marked JsonConstructor, so
 * System.Text.Json fills them by constructor parameters. Each collection argument is copied into a
 * read-only array, and a null collection becomes empty. Nothing here validates the values it
 * stores.
 */
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// Init-only record whose defaults are empty strings, an empty list and a new
/// MsiRemediationRequest, so a request built without initializers has no null members.
/// </summary>
public sealed record DeepRepairExecutionPlanRequest
{
    public string TargetVersion { get; init; } = string.Empty;

    public string AuthorizedMachineName { get; init; } = string.Empty;

    public string EvidenceFingerprint { get; init; } = string.Empty;

    public string ExpectedMsiPlanFingerprint { get; init; } = string.Empty;

    public MsiRemediationRequest RemediationRequest { get; init; } = new();

    public IReadOnlyList<string> SelectedCandidateIds { get; init; } = [];
}

public sealed class DeepRepairExecutionPlanItem
{
    /// <summary>
    /// With only get-only properties, System.Text.Json has to pass every value through this
    /// constructor, matching JSON property names to parameter names.
    /// </summary>
    [JsonConstructor]
    public DeepRepairExecutionPlanItem(
        string operationId,
        string candidateId,
        string ruleId,
        string displayName,
        string targetVersion,
        string? productCode,
        ProductInstallContext installContext,
        DeepRepairExecutionAction action,
        RiskLevel riskLevel,
        IReadOnlyList<string> evidence)
    {
        OperationId = operationId;
        CandidateId = candidateId;
        RuleId = ruleId;
        DisplayName = displayName;
        TargetVersion = targetVersion;
        ProductCode = productCode;
        InstallContext = installContext;
        Action = action;
        RiskLevel = riskLevel;
        // ToArray takes a snapshot, so later changes to the caller's list do not reach Evidence; a
        // null argument gives an empty list instead of a null property.
        Evidence = Array.AsReadOnly((evidence ?? []).ToArray());
    }

    public string OperationId { get; }

    public string CandidateId { get; }

    public string RuleId { get; }

    public string DisplayName { get; }

    public string TargetVersion { get; }

    /// <summary>
    /// ProductCode is the only member of an item that may legitimately be null.
    /// </summary>
    public string? ProductCode { get; }

    public ProductInstallContext InstallContext { get; }

    public DeepRepairExecutionAction Action { get; }

    public RiskLevel RiskLevel { get; }

    public IReadOnlyList<string> Evidence { get; }
}

public sealed class DeepRepairExecutionPlan
{
    /// <summary>
    /// Computed rather than stored, so it always reports 1; it is written out on serialization but
    /// is not a constructor parameter and so is not taken from JSON on read.
    /// </summary>
    public int SchemaVersion => 1;

    [JsonConstructor]
    public DeepRepairExecutionPlan(
        string targetVersion,
        string authorizedMachineName,
        string evidenceFingerprint,
        string sourcePlanFingerprint,
        string fingerprint,
        string requiredConfirmation,
        DeepRepairExecutionPlanStatus status,
        IReadOnlyList<DeepRepairExecutionPlanItem> items,
        IReadOnlyList<string> blockers)
    {
        TargetVersion = targetVersion;
        AuthorizedMachineName = authorizedMachineName;
        EvidenceFingerprint = evidenceFingerprint;
        SourcePlanFingerprint = sourcePlanFingerprint;
        Fingerprint = fingerprint;
        RequiredConfirmation = requiredConfirmation;
        Status = status;
        // Items and Blockers are copied the same way as Evidence; a plan deserialized with either
        // list missing gets an empty list.
        Items = Array.AsReadOnly((items ?? []).ToArray());
        Blockers = Array.AsReadOnly((blockers ?? []).ToArray());
    }

    public string TargetVersion { get; }

    public string AuthorizedMachineName { get; }

    public string EvidenceFingerprint { get; }

    public string SourcePlanFingerprint { get; }

    public string Fingerprint { get; }

    public string RequiredConfirmation { get; }

    public DeepRepairExecutionPlanStatus Status { get; }

    public IReadOnlyList<DeepRepairExecutionPlanItem> Items { get; }

    public IReadOnlyList<string> Blockers { get; }
}

/// <summary>
/// Carries values a caller can compare with a plan's Fingerprint, TargetVersion,
/// AuthorizedMachineName and item OperationIds; this class does not compare them itself.
/// </summary>
public sealed class DeepRepairExecutionConfirmation
{
    [JsonConstructor]
    public DeepRepairExecutionConfirmation(
        string planFingerprint,
        string targetVersion,
        string authorizedMachineName,
        bool userConfirmed,
        string? confirmationText,
        IReadOnlyList<string> operationIds)
    {
        PlanFingerprint = planFingerprint;
        TargetVersion = targetVersion;
        AuthorizedMachineName = authorizedMachineName;
        UserConfirmed = userConfirmed;
        ConfirmationText = confirmationText;
        // OperationIds is copied into a read-only array, and null becomes empty.
        OperationIds = Array.AsReadOnly((operationIds ?? []).ToArray());
    }

    public string PlanFingerprint { get; }

    public string TargetVersion { get; }

    public string AuthorizedMachineName { get; }

    public bool UserConfirmed { get; }

    /// <summary>
    /// ConfirmationText is nullable, separate from the UserConfirmed flag.
    /// </summary>
    public string? ConfirmationText { get; }

    public IReadOnlyList<string> OperationIds { get; }
}
