/*
 * Immutable result of a product rule check: relation flags, risk, recommended action and evidence,
 * with MayBlockInstall defaulting to false.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record ProductRuleDecision(
    bool IsSolidWorksRelated,
    bool IsDassaultRelated,
    string? Product,
    string? Version,
    bool IsShared,
    bool IsProtected,
    RiskLevel RiskLevel,
    RecommendedAction RecommendedAction,
    IReadOnlyList<string> Evidence,
    bool MayBlockInstall = false);
