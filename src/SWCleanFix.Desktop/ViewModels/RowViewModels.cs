/*
 * Four immutable positional records hold row data for desktop views of repair tasks, quarantined
 * files, repair operations and residual plans, with values already turned into strings.
 */
namespace SWCleanFix.Desktop.ViewModels;

/// <summary>
/// OperationCount is the only field here that is not a string.
/// </summary>
public sealed record RepairTaskRowViewModel(
    string TaskId,
    string Description,
    string CreatedAt,
    string State,
    int OperationCount,
    string BackupDirectory
);

public sealed record QuarantineRowViewModel(
    string TaskId,
    string OperationId,
    string OriginalPath,
    string QuarantinePath,
    string Result,
    string RollbackStatus,
    string StorageStatus
);

public sealed record RepairOperationRowViewModel(
    string TaskId,
    string OperationId,
    string OperationType,
    string Target,
    string RuleId,
    string Risk,
    string Result,
    string RollbackStatus,
    string IntegrityEvidence
);

/// <summary>
/// Selected, Backup and Rollback are strings rather than booleans, so their display text is set
/// before construction.
/// </summary>
public sealed record ResidualPlanRowViewModel(
    string Name,
    string Target,
    string Kind,
    string Classification,
    string Risk,
    string Disposition,
    string Selected,
    string Backup,
    string Rollback,
    string RuleId,
    string Evidence
);
