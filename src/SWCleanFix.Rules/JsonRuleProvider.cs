/*
 * Loads product, folder, process, service and protected-data detection rules from JSON files in a
 * rule directory, then classifies installed products, paths, processes and services against them.
 * The constructor runs Load once; after that the rule lists are only read. Each Classify method
 * tries its rules first and otherwise falls back to name-based heuristics with no rule match. Load
 * failures, missing companion files and bad rule IDs all collect in one error list that drives
 * IsHealthy. Any rule category left empty gets built-in fallback rules, so classification still
 * works while the provider reports itself unhealthy.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Rules.Models;

namespace SWCleanFix.Rules;

public sealed partial class JsonRuleProvider : IRuleProvider
{
    private readonly List<ProductRule> _products = [];
    private readonly List<FolderRule> _folders = [];
    private readonly List<ProcessRule> _processes = [];
    private readonly List<ServiceRule> _services = [];
    private readonly List<ProtectedRule> _protected = [];
    /// <summary>
    /// Collects the external errors, load failures and ID validation problems; a single entry makes
    /// IsHealthy false.
    /// </summary>
    private readonly List<string> _errors = [];

    /// <summary>
    /// Default rule directory is a "Rules" folder under the application base directory.
    /// </summary>
    public JsonRuleProvider(ILogger<JsonRuleProvider> logger) : this(Path.Combine(AppContext.BaseDirectory, "Rules"), logger) { }

    public JsonRuleProvider(string ruleDirectory, ILogger<JsonRuleProvider> logger)
        : this(ruleDirectory, logger, externalValidationErrors: null) { }

    public JsonRuleProvider(string ruleDirectory, ILogger<JsonRuleProvider> logger, IEnumerable<string>? externalValidationErrors)
    {
        // External errors are added before loading so they also count against IsHealthy; blank
        // entries are dropped.
        if (externalValidationErrors is not null)
            _errors.AddRange(externalValidationErrors.Where(error => !string.IsNullOrWhiteSpace(error)));
        Load(ruleDirectory, logger);
    }

    public bool IsHealthy => _errors.Count == 0;
    public IReadOnlyList<string> ValidationErrors => _errors;

    /// <summary>
    /// Each path is expanded and stripped of trailing separators before de-duplication, so
    /// "%ProgramData%\SOLIDWORKS\" and its expanded form become one entry.
    /// </summary>
    public IReadOnlyList<string> GetKnownScanPaths() => _folders
        .Select(rule => ExpandPath(rule.Path))
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public ProductRuleDecision ClassifyProduct(string? name, string? publisher, string? version = null)
    {
        // Null inputs become empty strings; an empty name then matches only patterns such as "*".
        var normalizedName = name ?? "";
        var normalizedPublisher = publisher ?? "";
        // Of the rules whose name patterns fit, the one with the most literal (non-wildcard)
        // characters in any of its patterns is tried first: "SOLIDWORKS *" scores 11 against 10
        // for "SOLIDWORKS". Ties keep file order. The publisher check comes after the ordering, so
        // a specific rule with the wrong publisher falls through to the next one. A rule with no
        // publisher patterns accepts any publisher.
        var match = _products
            .Where(rule => rule.NamePatterns.Any(pattern => WildcardMatch(normalizedName, pattern)))
            .OrderByDescending(rule => rule.NamePatterns.Max(p => p.Count(c => c is not '*' and not '?')))
            .FirstOrDefault(rule => rule.PublisherPatterns.Count == 0 || rule.PublisherPatterns.Any(pattern => WildcardMatch(normalizedPublisher, pattern)));
        if (match is not null)
            return Decision(true, true, match.Product, DetectVersion(version, name), match.IsShared, match.IsProtected, ParseRisk(match.RiskLevel), ParseAction(match.RecommendedAction), match.RuleId, $"产品名匹配：{normalizedName}");

        // With no rule match, a Dassault publisher or another Dassault product name marks the item
        // as Dassault but not SOLIDWORKS, protected, High risk and Preserve.
        var dassault = normalizedPublisher.Contains("Dassault", StringComparison.OrdinalIgnoreCase)
                       || normalizedName.Contains("CATIA", StringComparison.OrdinalIgnoreCase)
                       || normalizedName.Contains("DraftSight", StringComparison.OrdinalIgnoreCase)
                       || normalizedName.Contains("3DEXPERIENCE", StringComparison.OrdinalIgnoreCase);
        return new ProductRuleDecision(false, dassault, dassault ? "其他 Dassault 软件" : null, DetectVersion(version, name), false, dassault,
            dassault ? RiskLevel.High : RiskLevel.Low, dassault ? RecommendedAction.Preserve : RecommendedAction.None,
            dassault ? ["发布者或产品名称表明它属于 Dassault，但未匹配 SOLIDWORKS 明确规则"] : []);
    }

    public ProductRuleDecision ClassifyPath(string path)
    {
        // The path is expanded once, so protected markers and folder rules are compared against
        // the same form.
        var expanded = Environment.ExpandEnvironmentVariables(path);
        // Protected markers are substring tests checked before folder rules, so they win. A path
        // inside a known SOLIDWORKS folder that contains "\macros" is still Critical and Preserve.
        var protectedMatch = _protected.FirstOrDefault(rule => rule.PathMarkers.Any(marker => expanded.Contains(Environment.ExpandEnvironmentVariables(marker), StringComparison.OrdinalIgnoreCase)));
        if (protectedMatch is not null)
            return Decision(true, true, protectedMatch.DataType, DetectVersion(path), false, true, RiskLevel.Critical, RecommendedAction.Preserve, protectedMatch.RuleId, $"路径命中受保护数据规则：{protectedMatch.DataType}");

        // The first folder rule in list order that equals the path or contains it as an ancestor
        // wins, even if a later rule is more specific.
        var folder = _folders.FirstOrDefault(rule => PathMatches(expanded, ExpandPath(rule.Path)));
        if (folder is not null)
            return Decision(true, true, folder.Product, DetectVersion(path), false, folder.IsProtected, ParseRisk(folder.RiskLevel), ParseAction(folder.RecommendedAction), folder.RuleId, $"路径匹配已知目录：{ExpandPath(folder.Path)}");

        // Unmatched paths that mention SOLIDWORKS or Dassault Systemes get High risk and Review.
        // IsDassault comes only from the Dassault marker, so a SOLIDWORKS-only path keeps
        // IsDassault false.
        var likelySolidWorks = expanded.Contains("SOLIDWORKS", StringComparison.OrdinalIgnoreCase);
        var likelyDassault = expanded.Contains("Dassault Systemes", StringComparison.OrdinalIgnoreCase);
        return new ProductRuleDecision(false, likelyDassault, likelySolidWorks ? "无法确认的 SOLIDWORKS 路径" : likelyDassault ? "其他 Dassault 软件" : null, DetectVersion(path), false, likelyDassault,
            likelySolidWorks || likelyDassault ? RiskLevel.High : RiskLevel.Low, likelySolidWorks || likelyDassault ? RecommendedAction.Review : RecommendedAction.None,
            likelySolidWorks || likelyDassault ? ["路径包含相关名称，但未匹配明确目录规则；不可自动处理"] : []);
    }

    public ProductRuleDecision ClassifyProcess(string processName, string? executablePath, string? publisher)
    {
        // Matching is exact, case-insensitive name equality with no wildcards; "SLDWORKS" without
        // ".exe" does not match the built-in "SLDWORKS.exe" rule.
        var rule = _processes.FirstOrDefault(item => string.Equals(item.ExecutableName, processName, StringComparison.OrdinalIgnoreCase));
        if (rule is null)
            return new ProductRuleDecision(false, false, null, DetectVersion(executablePath), false, false, RiskLevel.Low, RecommendedAction.None, []);
        // Matched processes are always Medium risk and Review; the with-expression copies the
        // decision and sets MayBlockInstall from the rule.
        return Decision(true, true, rule.Product, DetectVersion(executablePath), false, false, RiskLevel.Medium, RecommendedAction.Review, rule.RuleId, $"进程名精确匹配：{processName}") with { MayBlockInstall = rule.MayBlockInstall };
    }

    public ProductRuleDecision ClassifyService(string serviceName, string displayName, string? executablePath)
    {
        // A pattern may fit either the service name or the display name; the first rule in list
        // order wins.
        var rule = _services.FirstOrDefault(item => item.NamePatterns.Any(pattern => WildcardMatch(serviceName, pattern) || WildcardMatch(displayName, pattern)));
        if (rule is null)
            return new ProductRuleDecision(false, false, null, DetectVersion(displayName, executablePath), false, false, RiskLevel.Low, RecommendedAction.None, []);
        // Shared services, such as the built-in license manager fallback, are flagged protected,
        // High risk and Preserve; other matches are Medium risk and Review.
        return Decision(true, true, rule.Product, DetectVersion(displayName, executablePath), rule.IsShared, rule.IsShared, rule.IsShared ? RiskLevel.High : RiskLevel.Medium, rule.IsShared ? RecommendedAction.Preserve : RecommendedAction.Review, rule.RuleId, $"服务名匹配：{displayName}") with { MayBlockInstall = rule.MayBlockInstall };
    }

    /// <summary>
    /// Values are tried in order, and the first non-blank one holding a year from 2000 to 2099
    /// gives the result. "SOLIDWORKS 2024 SP1" yields "2024", while "SW2024" and "20245" yield
    /// nothing because a letter or digit touches the number.
    /// </summary>
    public string? DetectVersion(params string?[] values)
    {
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            var match = VersionRegex().Match(value!);
            if (match.Success) return match.Groups[1].Value;
        }
        return null;
    }

    private void Load(string directory, ILogger logger)
    {
        // Case-insensitive property names let JSON keys such as "ruleId" bind to RuleId.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        LoadFile<ProductRuleFile>(directory, "products.json", options, logger, file => _products.AddRange(file.Rules));
        LoadFile<FolderRuleFile>(directory, "folders.json", options, logger, file => _folders.AddRange(file.Rules));
        LoadFile<ProcessRuleFile>(directory, "processes.json", options, logger, file => _processes.AddRange(file.Rules));
        LoadFile<ServiceRuleFile>(directory, "services.json", options, logger, file => _services.AddRange(file.Rules));
        LoadFile<ProtectedRuleFile>(directory, "protected-items.json", options, logger, file => _protected.AddRange(file.Rules));
        // Fallbacks go only into categories that are still empty after a missing file, a parse
        // error or an empty Rules array. Errors already recorded stay, so the provider stays
        // usable but unhealthy.
        AddReadOnlyFallbacksWhenNeeded();
        // These three files are only checked for existence; they are not read here.
        foreach (var required in new[] { "registry.json", "uninstall-order.json", "readiness-rules.json" })
            if (!File.Exists(Path.Combine(directory, required))) _errors.Add($"缺少规则文件：{required}");
        // Validation runs after fallbacks, so built-in IDs are checked too; they only fill empty
        // lists, so they cannot clash with loaded IDs.
        ValidateIdentifiers(_products.Select(rule => rule.RuleId), "products.json");
        ValidateIdentifiers(_folders.Select(rule => rule.RuleId), "folders.json");
        ValidateIdentifiers(_processes.Select(rule => rule.RuleId), "processes.json");
        ValidateIdentifiers(_services.Select(rule => rule.RuleId), "services.json");
        ValidateIdentifiers(_protected.Select(rule => rule.RuleId), "protected-items.json");
        if (_errors.Count > 0)
            logger.LogError("Rule validation failed: {Errors}", string.Join("; ", _errors));
        else
            logger.LogInformation("Loaded {RuleCount} read-only detection rules from {Directory}", _products.Count + _folders.Count + _processes.Count + _services.Count + _protected.Count, directory);
    }

    private void LoadFile<T>(string directory, string fileName, JsonSerializerOptions options, ILogger logger, Action<T> accept) where T : class
    {
        var path = Path.Combine(directory, fileName);
        try
        {
            // A missing file is recorded as an error rather than thrown, and the category stays
            // empty for the fallbacks.
            if (!File.Exists(path)) { _errors.Add($"缺少规则文件：{fileName}"); return; }
            var file = JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
            // A JSON document that is the literal null deserializes to null and is recorded as
            // invalid.
            if (file is null) _errors.Add($"规则文件为空或无效：{fileName}");
            else accept(file);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _errors.Add($"无法加载 {fileName}：{ex.Message}");
            logger.LogWarning(ex, "Could not load rule file {RuleFile}", path);
        }
    }

    private void ValidateIdentifiers(IEnumerable<string> identifiers, string fileName)
    {
        var ids = identifiers.ToArray();
        if (ids.Any(string.IsNullOrWhiteSpace)) _errors.Add($"{fileName} 中存在空 RuleId");
        // Only the first duplicate group is reported, and the comparison ignores case, so "P-1"
        // and "p-1" collide; blank IDs are left out because they are reported above.
        var duplicate = ids.Where(id => !string.IsNullOrWhiteSpace(id)).GroupBy(id => id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null) _errors.Add($"{fileName} 中存在重复 RuleId：{duplicate.Key}");
    }

    private void AddReadOnlyFallbacksWhenNeeded()
    {
        if (_products.Count == 0)
            _products.Add(new ProductRule
            {
                RuleId = "BUILTIN-READONLY-PRODUCT-001",
                Product = "SOLIDWORKS",
                NamePatterns = ["SOLIDWORKS", "SOLIDWORKS *"],
                PublisherPatterns = ["*Dassault*", "*SolidWorks*"],
                RiskLevel = nameof(RiskLevel.High),
                RecommendedAction = nameof(RecommendedAction.Review)
            });
        if (_folders.Count == 0)
            _folders.AddRange([
                new FolderRule { RuleId = "BUILTIN-READONLY-FOLDER-001", Path = @"%ProgramFiles%\SOLIDWORKS Corp", RiskLevel = nameof(RiskLevel.High) },
                new FolderRule { RuleId = "BUILTIN-READONLY-FOLDER-002", Path = @"%ProgramData%\SOLIDWORKS", RiskLevel = nameof(RiskLevel.High) },
                new FolderRule { RuleId = "BUILTIN-READONLY-FOLDER-003", Product = "Toolbox", Path = @"C:\SOLIDWORKS Data", IsProtected = true, RiskLevel = nameof(RiskLevel.Critical), RecommendedAction = nameof(RecommendedAction.Preserve) },
                new FolderRule { RuleId = "BUILTIN-READONLY-FOLDER-004", Product = "Toolbox", Path = @"D:\SOLIDWORKS Data", IsProtected = true, RiskLevel = nameof(RiskLevel.Critical), RecommendedAction = nameof(RecommendedAction.Preserve) }
            ]);
        if (_processes.Count == 0)
            _processes.AddRange([
                new ProcessRule { RuleId = "BUILTIN-READONLY-PROCESS-001", ExecutableName = "SLDWORKS.exe" },
                new ProcessRule { RuleId = "BUILTIN-READONLY-PROCESS-002", ExecutableName = "sldIM.exe", Product = "SOLIDWORKS Installation Manager" }
            ]);
        if (_services.Count == 0)
            _services.Add(new ServiceRule { RuleId = "BUILTIN-READONLY-SERVICE-001", Product = "SolidNetWork License Manager", NamePatterns = ["*SolidNetWork*"], IsShared = true });
        if (_protected.Count == 0)
            _protected.AddRange([
                new ProtectedRule { RuleId = "BUILTIN-READONLY-PROTECT-001", DataType = "Toolbox", PathMarkers = ["SOLIDWORKS Data"] },
                new ProtectedRule { RuleId = "BUILTIN-READONLY-PROTECT-002", DataType = "文档模板", PathMarkers = ["\\templates"] },
                new ProtectedRule { RuleId = "BUILTIN-READONLY-PROTECT-003", DataType = "宏", PathMarkers = ["\\macros"] }
            ]);
    }

    private static ProductRuleDecision Decision(bool isSolidWorks, bool isDassault, string? product, string? version, bool shared, bool protectedItem, RiskLevel risk, RecommendedAction action, params string[] evidence)
        => new(isSolidWorks, isDassault, product, version, shared, protectedItem, risk, action, evidence);

    /// <summary>
    /// Trailing separators are removed so PathMatches can append exactly one. Unknown environment
    /// variables stay as literal text.
    /// </summary>
    private static string ExpandPath(string path)
        => Environment.ExpandEnvironmentVariables(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static bool PathMatches(string candidate, string knownPath)
    {
        // Appending a separator for the descendant test keeps "C:\SOLIDWORKS Data2" from matching
        // "C:\SOLIDWORKS Data".
        var target = candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return target.Equals(knownPath, StringComparison.OrdinalIgnoreCase)
               || target.StartsWith(knownPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool WildcardMatch(string value, string pattern)
    {
        // The pattern is escaped, "*" becomes ".*" and "?" becomes ".", and the whole value must
        // match. "SOLIDWORKS *" matches "SOLIDWORKS 2024" but not "SOLIDWORKS".
        var expression = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // Matching takes longer than 100 ms throws RegexMatchTimeoutException instead of hanging.
        return Regex.IsMatch(value, expression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Unparseable or null risk text defaults to High and actions to Review; numeric strings also
    /// parse.
    /// </summary>
    private static RiskLevel ParseRisk(string value) => Enum.TryParse<RiskLevel>(value, true, out var parsed) ? parsed : RiskLevel.High;
    private static RecommendedAction ParseAction(string value) => Enum.TryParse<RecommendedAction>(value, true, out var parsed) ? parsed : RecommendedAction.Review;

    /// <summary>
    /// Lookarounds reject a year touching letters or digits, and group 1 captures the four digits.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Z0-9])(20\d{2})(?![A-Z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();
}
