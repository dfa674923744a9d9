/*
 * Immutable record holding the display strings for one support-scope row.
 */
namespace SWCleanFix.Desktop.ViewModels;

public sealed record SupportScopeRowViewModel(
    string Category,
    string Name,
    string Classification,
    string RuleId,
    string Evidence,
    string Boundary);
