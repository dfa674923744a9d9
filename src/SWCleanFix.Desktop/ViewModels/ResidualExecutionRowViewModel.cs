/*
 * Immutable record holding the display strings for one residual execution row.
 */
namespace SWCleanFix.Desktop.ViewModels;

public sealed record ResidualExecutionRowViewModel(
    string Name,
    string Target,
    string Outcome,
    string RuleId,
    string OperationId,
    string BackupEvidence,
    string Detail);
