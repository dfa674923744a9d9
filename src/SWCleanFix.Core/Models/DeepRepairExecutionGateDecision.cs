/*
 * Holds the outcome of the confirmation gate that runs before a real deep residual repair. It
 * records a status, two fingerprints, the authorized operation ids and the blockers, and all of
 * them are fixed at construction.
 */
using System.Text.Json.Serialization;
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// 深度残留修复真实执行前的确认门禁结果。该对象只保存授权结论，
/// 绝不保存授权令牌，也不会触发任何执行动作。
/// </summary>
public sealed class DeepRepairExecutionGateDecision
{
    /// <summary>
    /// Lets System.Text.Json deserialize through this constructor, because the properties have no
    /// setters.
    /// </summary>
    [JsonConstructor]
    public DeepRepairExecutionGateDecision(
        DeepRepairExecutionGateStatus status,
        string planFingerprint,
        string authorizationFingerprint,
        IReadOnlyList<string>? authorizedOperationIds,
        IReadOnlyList<string>? blockers)
    {
        Status = status;
        PlanFingerprint = planFingerprint;
        AuthorizationFingerprint = authorizationFingerprint;
        // A null list becomes empty. Each list is copied into a read-only wrapper, so later
        // changes to the caller's list do not show here.
        AuthorizedOperationIds = Array.AsReadOnly((authorizedOperationIds ?? Array.Empty<string>()).ToArray());
        Blockers = Array.AsReadOnly((blockers ?? Array.Empty<string>()).ToArray());
    }

    public DeepRepairExecutionGateStatus Status { get; }

    public string PlanFingerprint { get; }

    public string AuthorizationFingerprint { get; }

    public IReadOnlyList<string> AuthorizedOperationIds { get; }

    public IReadOnlyList<string> Blockers { get; }
}
