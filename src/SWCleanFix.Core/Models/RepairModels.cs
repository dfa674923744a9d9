/*
 * Data shapes for modifying repair tasks: the task manifest with its state, timestamps, storage
 * folders, state history and per-operation records, the requests used to create tasks and
 * operations, and the backup and quarantine roots. The manifest and operation records have
 * settable properties and mutable List and Dictionary members, so holders of a record update it in
 * place. State-change entries are fixed once created.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// 修改型修复任务的持久化清单：状态历史和每个操作的备份、结果与回滚证据。
/// </summary>
public sealed class RepairTaskManifest
{
    public string TaskId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public RepairTaskState State { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string BackupDirectory { get; set; } = string.Empty;
    public string QuarantineDirectory { get; set; } = string.Empty;
    public string? LastError { get; set; }
    public List<RepairTaskStateChange> StateHistory { get; set; } = [];
    public List<RepairOperationRecord> Operations { get; set; } = [];
}

public sealed class RepairTaskStateChange
{
    public RepairTaskState From { get; init; }
    public RepairTaskState To { get; init; }
    public DateTimeOffset ChangedAt { get; init; }
    public string? Reason { get; init; }
}

public sealed class RepairOperationRecord
{
    public string OperationId { get; set; } = string.Empty;
    public RepairOperationType OperationType { get; set; }
    public string Target { get; set; } = string.Empty;
    public string? OriginalState { get; set; }
    public string? NewState { get; set; }
    public string RuleId { get; set; } = string.Empty;
    public RiskLevel RiskLevel { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public RepairOperationResult Result { get; set; }
    public bool RollbackSupported { get; set; }
    public RepairRollbackStatus RollbackStatus { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Keys match regardless of case, so "quarantinePath" and "QuarantinePath" reach the same
    /// entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>记录回滚失败，原有错误之后追加回滚原因。</summary>
    public void RecordRollbackFailure(string error)
    {
        RollbackStatus = RepairRollbackStatus.Failed;
        // Keeps earlier errors: with Error null it becomes "Rollback: denied"; with Error
        // "Quarantine: busy" it becomes "Quarantine: busy | Rollback: denied".
        Error = string.IsNullOrWhiteSpace(Error) ? "Rollback: " + error : Error + " | Rollback: " + error;
    }
}

public sealed record CreateRepairTaskRequest(string Description);

/// <summary>
/// Optional parameters default to no reboot, no metadata, no original state and no rollback
/// support, so callers must opt in to rollback explicitly.
/// </summary>
public sealed record CreateRepairOperationRequest(
    RepairOperationType OperationType,
    string Target,
    string RuleId,
    RiskLevel RiskLevel,
    bool RequiresReboot = false,
    IReadOnlyDictionary<string, string>? Metadata = null,
    string? OriginalState = null,
    bool RollbackSupported = false);

/// <summary>修复任务的备份根目录和隔离根目录。</summary>
public sealed record RepairStorageOptions(string BackupRoot, string QuarantineRoot);
