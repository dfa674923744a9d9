/*
 * Five risk levels; AnalysisService marks protected data Critical and abnormal installations High.
 */
namespace SWCleanFix.Core.Enums;

public enum RiskLevel
{
    None,
    Low,
    Medium,
    High,
    Critical
}
