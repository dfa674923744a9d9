/*
 * Immutable description of one candidate in a plan: its target, kind, risk, classification and
 * disposition, plus default selection, backup and rollback flags and supporting evidence strings.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record ResidualPlanItem(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string Target,
    ResidualTargetKind Kind,
    RiskLevel RiskLevel,
    OrphanClassification Classification,
    ResidualPlanDisposition Disposition,
    bool SelectedByDefault,
    bool BackupRequired,
    bool RollbackSupported,
    string Reason,
    IReadOnlyList<string> Evidence);
