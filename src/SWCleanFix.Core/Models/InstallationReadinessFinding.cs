/*
 * Immutable record for one readiness check result, tying a rule to its status, risk and evidence.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record InstallationReadinessFinding(
    string Id,
    string RuleId,
    string Name,
    InstallationReadinessFindingStatus Status,
    RiskLevel RiskLevel,
    string Evidence,
    string Recommendation);
