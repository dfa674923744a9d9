namespace SWCleanFix.Desktop.ViewModels;

public sealed record InstallationReadinessRowViewModel(
    string Category,
    string Name,
    string Status,
    string RuleId,
    string Evidence,
    string Recommendation);
