using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

/// <summary>
/// 只读展示的修复候选行。
/// </summary>
public sealed record DeepRepairExecutionReviewItem(
    string CandidateId,
    string RuleId,
    string DisplayName,
    string Target,
    string Action,
    RiskLevel RiskLevel,
    bool CanSelect,
    string BackupLocation,
    string Reason);
