/*
 * Immutable record of one item's execution result: it repeats the identifying fields also carried
 * by ResidualPlanItem, then adds whether it was selected, its outcome, operation id, backup
 * evidence and rollback support.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record ResidualExecutionItemResult(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string Target,
    ResidualTargetKind Kind,
    OrphanClassification Classification,
    ResidualPlanDisposition Disposition,
    bool Selected,
    ResidualExecutionOutcome Outcome,
    string OperationId,
    string BackupEvidence,
    bool RollbackSupported,
    string Detail);
