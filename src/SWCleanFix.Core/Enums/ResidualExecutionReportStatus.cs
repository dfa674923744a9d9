/*
 * Four overall statuses of a residual execution report.
 */
namespace SWCleanFix.Core.Enums;

public enum ResidualExecutionReportStatus
{
    Passed,
    CompletedWithIssues,
    Blocked,
    Failed
}
