/*
 * Declares the rule source that classifies products, paths, processes and services into
 * ProductRuleDecision values, reports its own health and validation errors, and lists known scan
 * paths.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRuleProvider
{
    bool IsHealthy { get; }
    IReadOnlyList<string> ValidationErrors { get; }
    IReadOnlyList<string> GetKnownScanPaths();
    ProductRuleDecision ClassifyProduct(string name, string publisher, string? version = null);
    ProductRuleDecision ClassifyPath(string path);
    ProductRuleDecision ClassifyProcess(string processName, string executablePath, string publisher);
    ProductRuleDecision ClassifyService(string serviceName, string displayName, string executablePath);
    /// <summary>
    /// Takes any number of candidate strings, nulls allowed, and returns one version string.
    /// </summary>
    string DetectVersion(params string?[] values);
}
