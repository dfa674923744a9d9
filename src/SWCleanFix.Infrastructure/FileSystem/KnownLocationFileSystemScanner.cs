/*
 * Inspects a list of SOLIDWORKS-related paths and returns one FileSystemItem per distinct path,
 * with its rule classification, whether it exists, its size and its access details. ScanAsync runs
 * on a thread-pool task. BuildScanTargets merges the paths from the rule provider with the install
 * locations of SOLIDWORKS-related products, folding duplicates that match after normalization,
 * ignoring case. InspectPath then classifies each path through the rule provider, and
 * AttributeInstalledLocation adjusts that decision using the products that point at the path.
 * Files are measured directly and directories through a time-limited walk. Any collected problem
 * message turns the result from Success into Partial, while cancellation throws instead of
 * returning partial data.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace SWCleanFix.Infrastructure.FileSystem;

/// <summary>只检查已知 SOLIDWORKS 路径，不递归扫描整个驱动器。</summary>
public sealed class KnownLocationFileSystemScanner : IFileSystemScanner
{
    /// <summary>
    /// Wall-clock budget for a single CountDirectory walk. Each directory target gets its own
    /// budget, so the total scan time can grow with the number of directory targets.
    /// </summary>
    private static readonly TimeSpan PerDirectoryTimeout = TimeSpan.FromSeconds(8);
    private readonly ILogger<KnownLocationFileSystemScanner> _logger;
    private readonly IRuleProvider _rules;

    public KnownLocationFileSystemScanner(IRuleProvider rules, ILogger<KnownLocationFileSystemScanner> logger)
    {
        _rules = rules;
        _logger = logger;
    }

    /// <summary>
    /// Targets are inspected one after another in sorted path order. InspectPath appends problems
    /// to the shared messages list, and every item is returned even when messages make the result
    /// Partial.
    /// </summary>
    public Task<ModuleResult<IReadOnlyList<FileSystemItem>>> ScanAsync(IReadOnlyCollection<InstalledProduct> products, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var messages = new List<string>();
            var targets = BuildScanTargets(products);
            var items = new List<FileSystemItem>(targets.Count);

            foreach (var target in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                items.Add(InspectPath(target, messages, cancellationToken));
            }

            _logger.LogInformation("Inspected {Count} known SOLIDWORKS paths", items.Count);
            return messages.Count == 0
                ? ModuleResult<IReadOnlyList<FileSystemItem>>.Success(items)
                : ModuleResult<IReadOnlyList<FileSystemItem>>.Partial(items, messages);
        }, cancellationToken);
    }

    /// <summary>
    /// Rule paths are added first with no source product, then product install locations. A product
    /// location that normalizes to an existing key, ignoring case, attaches the product to that
    /// entry instead of creating a new target. For example, a rule path "C:\SW\" and a product
    /// location "c:\sw" give one target keyed "C:\SW" with that product attached.
    /// </summary>
    private IReadOnlyList<PathScanTarget> BuildScanTargets(IReadOnlyCollection<InstalledProduct> products)
    {
        var targets = new Dictionary<string, List<InstalledProduct>>(StringComparer.OrdinalIgnoreCase);

        foreach (var path in _rules.GetKnownScanPaths())
        {
            AddTarget(targets, path, null);
        }

        foreach (var product in products.Where(product => product.IsSolidWorksRelated && !string.IsNullOrWhiteSpace(product.InstallLocation)))
        {
            AddTarget(targets, product.InstallLocation, product);
        }

        return targets
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new PathScanTarget(pair.Key, pair.Value))
            .ToArray();
    }

    /// <summary>
    /// Text that is blank, or that normalizes to blank, is dropped. The key keeps the spelling of
    /// the first path added, and a product is attached to a path at most once.
    /// </summary>
    private static void AddTarget(IDictionary<string, List<InstalledProduct>> targets, string path, InstalledProduct? sourceProduct)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var normalized = Normalize(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        if (!targets.TryGetValue(normalized, out var sourceProducts))
        {
            sourceProducts = [];
            targets.Add(normalized, sourceProducts);
        }

        if (sourceProduct is not null && !sourceProducts.Contains(sourceProduct))
        {
            sourceProducts.Add(sourceProduct);
        }
    }

    private FileSystemItem InspectPath(PathScanTarget target, List<string> messages, CancellationToken cancellationToken)
    {
        var path = target.Path;
        // The rule decision comes first. Products that named this path as their install location
        // can override its relatedness, product, version, risk and action.
        var decision = AttributeInstalledLocation(_rules.ClassifyPath(path), target.SourceProducts);
        var item = new FileSystemItem
        {
            FullPath = path,
            Exists = Directory.Exists(path) || File.Exists(path),
            ItemType = File.Exists(path) ? FileSystemItemType.File : FileSystemItemType.Directory,
            DetectedProduct = decision.Product,
            DetectedVersion = decision.Version,
            IsSolidWorksRelated = decision.IsSolidWorksRelated,
            IsDassaultRelated = decision.IsDassaultRelated,
            IsProtected = decision.IsProtected,
            RiskLevel = decision.RiskLevel,
            RecommendedAction = decision.RecommendedAction,
            Evidence = decision.Evidence.ToList()
        };

        if (!item.Exists)
        {
            item.AccessStatus = "NotFound";
            return item;
        }

        try
        {
            if (item.ItemType == FileSystemItemType.File)
            {
                var info = new FileInfo(path);
                item.Size = info.Length;
                item.FileCount = 1;
                item.CreatedAt = info.CreationTimeUtc;
                item.ModifiedAt = info.LastWriteTimeUtc;
                item.AccessStatus = "Readable";
                item.IsLocked = IsFileLocked(path);
                return item;
            }

            var directoryInfo = new DirectoryInfo(path);
            item.CreatedAt = directoryInfo.CreationTimeUtc;
            item.ModifiedAt = directoryInfo.LastWriteTimeUtc;
            var stats = CountDirectory(path, cancellationToken);
            item.Size = stats.Size;
            item.FileCount = stats.FileCount;
            item.DirectoryCount = stats.DirectoryCount;
            // A timeout takes precedence over access denial in the status text, but both messages
            // are still added. IsLocked reflects only access denial, not a timeout.
            item.AccessStatus = stats.TimedOut ? "PartialTimedOut" : stats.AccessDenied ? "PartialAccessDenied" : "Readable";
            item.IsLocked = stats.AccessDenied;
            if (stats.TimedOut)
            {
                messages.Add($"目录统计超时，已保留部分结果：{path}");
            }

            if (stats.AccessDenied)
            {
                messages.Add($"目录部分内容无访问权限：{path}");
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // This catch handles failures from the top-level info reads or the file lock probe.
            // Fields set before the failure, such as the directory dates, stay on the item.
            item.AccessStatus = "AccessDenied";
            item.IsLocked = true;
            messages.Add($"无法读取目录 {path}：{exception.Message}");
        }
        catch (IOException exception)
        {
            item.AccessStatus = "IoError";
            item.IsLocked = true;
            messages.Add($"读取目录失败 {path}：{exception.Message}");
        }

        return item;
    }

    /// <summary>
    /// A path with no source products keeps the rule decision unchanged. Otherwise the path is
    /// marked SOLIDWORKS- and Dassault-related whatever the rule said. Product and version come
    /// from the sources only when exactly one distinct non-blank value exists; otherwise a generic
    /// name or the rule's version is used. The evidence adds one line per distinct source
    /// description and one per distinct ProductCode.
    /// </summary>
    private static ProductRuleDecision AttributeInstalledLocation(ProductRuleDecision decision, IReadOnlyCollection<InstalledProduct> sourceProducts)
    {
        if (sourceProducts.Count == 0)
        {
            return decision;
        }

        var versions = sourceProducts.Select(product => product.DetectedSolidWorksVersion).Where(version => !string.IsNullOrWhiteSpace(version)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var products = sourceProducts.Select(product => product.DetectedProduct).Where(product => !string.IsNullOrWhiteSpace(product)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var residualKnown = sourceProducts.Any(product => product.State is ProductState.Residual);
        var protectedSource = sourceProducts.Any(product => product.IsProtected || product.IsSharedComponent || product.RecommendedAction == RecommendedAction.Preserve);
        var evidence = decision.Evidence.ToList();
        evidence.AddRange(sourceProducts.Select(product => $"安装记录路径来源：{product.DisplayName}；状态：{product.State}；来源：{(product.IsWindowsInstaller ? "Windows Installer" : "Uninstall")}").Distinct(StringComparer.OrdinalIgnoreCase));
        evidence.AddRange(sourceProducts.Select(product => product.ProductCode).Where(productCode => !string.IsNullOrWhiteSpace(productCode)).Distinct(StringComparer.OrdinalIgnoreCase).Select(productCode => "安装记录 ProductCode：" + productCode));

        // Protection overrides residual state. If the rule or any source is protected, shared or
        // marked Preserve, risk becomes at least Critical and the action becomes Preserve. The
        // rule's product name is kept only when the rule itself protected the path.
        if (decision.IsProtected || protectedSource)
        {
            return decision with
            {
                IsSolidWorksRelated = true,
                IsDassaultRelated = true,
                Product = decision.IsProtected ? decision.Product : products.Length == 1 ? products[0] : "SOLIDWORKS 共享或受保护组件",
                Version = versions.Length == 1 ? versions[0] : decision.Version,
                IsProtected = true,
                RiskLevel = MaxRisk(decision.RiskLevel, RiskLevel.Critical),
                RecommendedAction = RecommendedAction.Preserve,
                Evidence = evidence
            };
        }

        // When any source is Residual, risk is set to Medium and the action to Clean, even if the
        // rule rated the path higher. Otherwise risk is at least High and the action is Review.
        // For example, a rule rating of Low with no residual source gives High and Review, while
        // Critical with a residual source gives Medium and Clean.
        return decision with
        {
            IsSolidWorksRelated = true,
            IsDassaultRelated = true,
            Product = products.Length == 1 ? products[0] : "SOLIDWORKS",
            Version = versions.Length == 1 ? versions[0] : decision.Version,
            RiskLevel = residualKnown ? RiskLevel.Medium : MaxRisk(decision.RiskLevel, RiskLevel.High),
            RecommendedAction = residualKnown ? RecommendedAction.Clean : RecommendedAction.Review,
            Evidence = evidence
        };
    }

    /// <summary>
    /// Returns whichever level has the larger underlying enum value.
    /// </summary>
    private static RiskLevel MaxRisk(RiskLevel first, RiskLevel second) => first < second ? second : first;

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion. The timeout is
    /// checked only before each directory is taken off the stack, not while one listing is being
    /// read. On timeout, the totals gathered so far are returned with TimedOut set.
    /// </summary>
    private static DirectoryStats CountDirectory(string root, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        var pending = new Stack<string>();
        pending.Push(root);
        long size = 0;
        var fileCount = 0;
        var directoryCount = 0;
        var accessDenied = false;

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (watch.Elapsed > PerDirectoryTimeout)
            {
                return new DirectoryStats(size, fileCount, directoryCount, true, accessDenied);
            }

            var current = pending.Pop();
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var attributes = File.GetAttributes(entry);
                        if (attributes.HasFlag(FileAttributes.Directory))
                        {
                            directoryCount++;
                            // Reparse-point directories, such as junctions and symbolic links, are
                            // counted but not entered, so the walk does not follow links into
                            // their targets or loop through them.
                            if (!attributes.HasFlag(FileAttributes.ReparsePoint))
                            {
                                pending.Push(entry);
                            }
                        }
                        else
                        {
                            fileCount++;
                            size += new FileInfo(entry).Length;
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // A failure on one entry only sets the flag, and the walk goes on with the
                        // next entry. IOExceptions are folded into the same access-denied flag.
                        accessDenied = true;
                    }
                    catch (IOException)
                    {
                        accessDenied = true;
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // The same applies when a whole directory cannot be listed: its contents are
                // skipped and the remaining stack is still processed.
                accessDenied = true;
            }
            catch (IOException)
            {
                accessDenied = true;
            }
        }

        return new DirectoryStats(size, fileCount, directoryCount, false, accessDenied);
    }

    private sealed record DirectoryStats(long Size, int FileCount, int DirectoryCount, bool TimedOut, bool AccessDenied);

    private sealed record PathScanTarget(string Path, IReadOnlyList<InstalledProduct> SourceProducts);

    private static bool IsFileLocked(string path)
    {
        try
        {
            // Opens the file for reading while allowing others to read, write and delete it, then
            // disposes the stream at once. An IO or permission failure on this open is reported as
            // locked.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Trims whitespace and surrounding quotes, expands %VAR% references, makes the path absolute
    /// and strips trailing separators, so "C:\A\" and "C:\A" map to the same key. If GetFullPath
    /// rejects the text, the expanded string is returned unchanged.
    /// </summary>
    private static string Normalize(string value)
    {
        var expanded = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
        try
        {
            return Path.GetFullPath(expanded).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return expanded;
        }
    }
}
