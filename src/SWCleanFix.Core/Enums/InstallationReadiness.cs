/*
 * Four verdicts written by AnalysisService; Unknown outranks Blocked, which outranks Warning.
 */
namespace SWCleanFix.Core.Enums;

public enum InstallationReadiness
{
    Ready,
    Warning,
    Blocked,
    Unknown
}
