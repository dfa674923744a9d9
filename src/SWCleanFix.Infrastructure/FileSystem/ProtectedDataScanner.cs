/*
 * Finds directories that hold protected user data and must be preserved. It draws on three sources
 * in order: file items already marked as protected roots, drive-letter paths found in registry
 * values, and a bounded breadth-first walk below each existing directory item. Every hit goes
 * through Add into one case-insensitive map keyed by normalized path, and the first source to
 * record a path wins. Same-type nested hits are then collapsed to their outermost root. The result
 * is Success, or Partial when any warning was raised. The work runs on the thread pool and checks
 * cancellation per registry item and per directory.
 */
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.FileSystem;

public sealed class ProtectedDataScanner : IProtectedDataScanner
{
    /// <summary>
    /// One budget shared by all seed roots, not set per root; once it is spent, the remaining roots
    /// are skipped entirely.
    /// </summary>
    private const int MaxDirectories = 5000;
    /// <summary>
    /// The seed root is depth 0, so directories at depth 5 are still classified but their children
    /// are never queued.
    /// </summary>
    private const int MaxDepth = 5;
    private readonly IRuleProvider rules;
    private readonly ILogger<ProtectedDataScanner> logger;

    public ProtectedDataScanner(IRuleProvider rules, ILogger<ProtectedDataScanner> logger)
    {
        this.rules = rules;
        this.logger = logger;
    }

    public Task<ModuleResult<IReadOnlyList<ProtectedDataItem>>> ScanAsync(IReadOnlyCollection<FileSystemItem> fileItems, IReadOnlyCollection<RegistryItem> registryItems, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // Add ignores paths already present, so an entry from an earlier source keeps its data
            // type and evidence over later matches.
            var found = new Dictionary<string, ProtectedDataItem>(StringComparer.OrdinalIgnoreCase);
            List<string> warnings = [];

            // Known protected roots from FileSystemScanner remain protected regardless of
            // their current contents. Registry/nested heuristics below add extra paths.
            foreach (var item in fileItems.Where(item => item.Exists && item.IsProtected && IsProtectedUserDataRoot(item)))
                Add(found, item.FullPath, item.DetectedProduct ?? "受保护用户数据", item.DetectedVersion, item.Evidence.Append("已知目录规则标记为受保护").ToArray());
            // Only string and string-array values give candidates. A candidate must already start
            // with a drive letter, so a value that begins with an environment variable is dropped
            // before expansion.
            foreach (var item in registryItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var candidate in ExtractPathCandidates(item.ValueData))
                {
                    var expanded = Environment.ExpandEnvironmentVariables(candidate);
                    // Registry paths that no longer exist are skipped silently rather than
                    // reported as warnings.
                    if (!Directory.Exists(expanded)) continue;
                    var decision = rules.ClassifyPath(expanded);
                    if (decision.IsProtected && IsProtectedDataDecision(decision.Product))
                        Add(found, expanded, decision.Product ?? "受保护用户数据", decision.Version, decision.Evidence.Append($"注册表来源：{item.Hive}\\{item.KeyPath}").ToArray());
                }
            }

            var directoriesVisited = 0;
            // IOException/UnauthorizedAccessException only skip the affected subtree.
            var seedRoots = fileItems.Where(item => item.Exists && item.ItemType == FileSystemItemType.Directory).Select(item => item.FullPath);
            foreach (var root in seedRoots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Queue<(string Path, int Depth)> queue = new();
                queue.Enqueue((root, 0));
                // The counter is incremented before classification, so with a limit of 5000 the
                // 5000th dequeued directory is still classified before the loop stops.
                while (queue.Count > 0 && directoriesVisited < MaxDirectories)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var current = queue.Dequeue();
                    directoriesVisited++;
                    var decision = rules.ClassifyPath(current.Path);
                    if (decision.IsProtected && IsProtectedDataDecision(decision.Product))
                        Add(found, current.Path, decision.Product ?? "受保护用户数据", decision.Version, [.. decision.Evidence]);
                    // The depth limit only stops descent, which is why it comes after the
                    // directory itself has been classified.
                    if (current.Depth >= MaxDepth) continue;
                    try
                    {
                        foreach (var child in Directory.EnumerateDirectories(current.Path))
                        {
                            try
                            {
                                // Junctions and symbolic links are not followed, which keeps the
                                // walk from looping or leaving the seed tree.
                                if (!File.GetAttributes(child).HasFlag(FileAttributes.ReparsePoint))
                                    queue.Enqueue((child, current.Depth + 1));
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                warnings.Add($"无法检查受保护目录属性 {child}：{ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        warnings.Add($"无法枚举受保护数据候选目录 {current.Path}：{ex.Message}");
                    }
                }
            }
            // The counter stops exactly at the limit, so >= detects that the budget was used up.
            if (directoriesVisited >= MaxDirectories) warnings.Add("受保护数据扫描达到目录数量安全上限，结果可能不完整。");
            var resultItems = CollapseNestedItems(found.Values);
            logger.LogInformation("Identified {Count} protected data roots after collapsing nested paths", resultItems.Count);
            // Warnings are de-duplicated and capped at 200, so a large unreadable tree cannot
            // flood the result.
            return warnings.Count == 0 ? ModuleResult<IReadOnlyList<ProtectedDataItem>>.Success(resultItems) : ModuleResult<IReadOnlyList<ProtectedDataItem>>.Partial(resultItems, warnings.Distinct().Take(200));
        }, cancellationToken);
    }

    /// <summary>
    /// Any other value kind, including null, yields nothing. Whitespace is trimmed before quotes,
    /// so "  \"C:\\Data\" " becomes C:\Data.
    /// </summary>
    private static IEnumerable<string> ExtractPathCandidates(object? value)
    {
        switch (value)
        {
            case string text:
                var trimmed = text.Trim().Trim('"');
                if (LooksLikeAbsolutePath(trimmed)) yield return trimmed;
                yield break;
            case string[] values:
                foreach (var candidate in values.Select(path => path.Trim().Trim('"')).Where(LooksLikeAbsolutePath))
                    yield return candidate;
                break;
        }
    }

    /// <summary>
    /// "C:\x" and "D:/x" pass, while "C:x", relative paths and UNC paths such as "\\server\share"
    /// fail.
    /// </summary>
    private static bool LooksLikeAbsolutePath(string value) =>
        value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/');

    /// <summary>
    /// Matches three substrings of the detected product label, ignoring case; a null label never
    /// matches.
    /// </summary>
    private static bool IsProtectedUserDataRoot(FileSystemItem item) =>
        (item.DetectedProduct?.Contains("Toolbox", StringComparison.OrdinalIgnoreCase) ?? false)
        || (item.DetectedProduct?.Contains("User Configuration", StringComparison.OrdinalIgnoreCase) ?? false)
        || (item.DetectedProduct?.Contains("Public Documents", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Excludes one shared product label; a null product is treated as protected data.
    /// </summary>
    private static bool IsProtectedDataDecision(string? product) =>
        !string.Equals(product, "SOLIDWORKS Shared", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sorting by type, then by shorter path first, puts an ancestor ahead of its descendants. For
    /// example, C:\A and C:\A\B of the same type leave only C:\A, while differing types keep both.
    /// The final list is ordered by path.
    /// </summary>
    private static IReadOnlyList<ProtectedDataItem> CollapseNestedItems(IEnumerable<ProtectedDataItem> items)
    {
        List<ProtectedDataItem> retained = [];
        foreach (var item in items.OrderBy(item => item.DataType, StringComparer.CurrentCultureIgnoreCase).ThenBy(item => item.FullPath.Length).ThenBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase))
            if (!retained.Any(existing => string.Equals(existing.DataType, item.DataType, StringComparison.OrdinalIgnoreCase) && IsSameOrDescendant(item.FullPath, existing.FullPath)))
                retained.Add(item);
        return retained.OrderBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The separator is appended before the prefix test, so C:\AB is not counted as a descendant of
    /// C:\A. Trimming first makes C:\A\ equal to C:\A.
    /// </summary>
    private static bool IsSameOrDescendant(string candidate, string root)
    {
        var candidatePath = candidate.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootPath = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return candidatePath.Equals(rootPath, StringComparison.OrdinalIgnoreCase) || candidatePath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void Add(IDictionary<string, ProtectedDataItem> found, string path, string dataType, string? version, IReadOnlyCollection<string> evidence)
    {
        // Normalizing here makes the same directory reported with relative segments or a trailing
        // separator collapse into one key.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (found.ContainsKey(full)) return;
        // Every recorded item is marked Critical with a Preserve action, whatever source found it.
        found[full] = new ProtectedDataItem
        {
            Name = Path.GetFileName(full),
            FullPath = full,
            DataType = dataType,
            DetectedVersion = version,
            IsProtected = true,
            RiskLevel = RiskLevel.Critical,
            RecommendedAction = RecommendedAction.Preserve,
            Evidence = [.. evidence]
        };
    }
}
