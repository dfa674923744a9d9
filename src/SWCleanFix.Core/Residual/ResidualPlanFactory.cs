/*
 * Turns a scan result into a residual cleanup plan for one target version. Create keeps related
 * products that are installed or advertised, converts matching residue issues into candidates by
 * pairing each with its scanned file-system or registry item, removes duplicate IDs, sorts, and
 * passes the candidates with gate flags to the injected plan builder. The candidate flags for
 * exclusivity, protection and path boundary all come from the path and registry helpers below. A
 * rule ID is taken from the issue evidence or, failing that, derived from the matched registry
 * hive.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Inventory;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Residual;

public sealed partial class ResidualPlanFactory
{
    private readonly IRuleProvider _rules;
    private readonly ResidualPlanBuilder _planBuilder;

    public ResidualPlanFactory(IRuleProvider rules, ResidualPlanBuilder planBuilder)
    {
        _rules = rules;
        _planBuilder = planBuilder;
    }

    /// <summary>
    /// Throws on a null scan or a blank version. The returned snapshot pairs the built plan with
    /// the exact candidate array it was built from.
    /// </summary>
    public ResidualPlanSnapshot Create(ScanResult scan, string targetVersion)
    {
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetVersion);

        var installedProducts = ProductInventoryMerger.Merge(scan.Products, scan.MsiProducts)
            .Select(item => item.Product)
            .Where(item => item.IsSolidWorksRelated && item.State is ProductState.Advertised or ProductState.Installed)
            .ToArray();
        var targetPresent = installedProducts.Any(item => string.Equals(item.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase));

        // Issues without a version are kept alongside exact matches. Grouping by Id keeps the
        // first candidate per case-insensitive ID, so later duplicates are dropped. Sorting by
        // kind, then target, gives the builder a stable order.
        var candidates = scan.Issues
            .Where(item => item.Category is IssueCategory.FileSystemResidue or IssueCategory.ProtectedUserData or IssueCategory.HomeFolder or IssueCategory.RegistryResidue or IssueCategory.SharedComponent)
            .Where(item => string.IsNullOrWhiteSpace(item.Version) || string.Equals(item.Version, targetVersion, StringComparison.OrdinalIgnoreCase))
            .Select(item => ToCandidate(item, scan, installedProducts, targetVersion, targetPresent))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(item => item.Kind)
            .ThenBy(item => item.Target, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var plan = _planBuilder.Build(new ResidualPlanRequest
        {
            TargetVersion = targetVersion,
            Phase3GatePassed = !targetPresent,
            RuleLibraryHealthy = _rules.IsHealthy,
            RebootPending = scan.System.RebootRequired,
            Candidates = candidates
        });

        return new ResidualPlanSnapshot(plan, candidates);
    }

    private static ResidualCandidate ToCandidate(IssueItem issue, ScanResult scan, IReadOnlyList<InstalledProduct> installed, string targetVersion, bool targetPresent)
    {
        // Matching is by normalized, case-insensitive full path for files and by "Hive\KeyPath"
        // for registry keys. The first match wins, and either may be null.
        var fileItem = scan.FileSystemItems.FirstOrDefault(item => PathEquals(item.FullPath, issue.Name));
        var registryItem = scan.RegistryItems.FirstOrDefault(item => RegistryIdentityEquals(item, issue.Name));
        // Anything outside the registry category becomes a Directory unless the matched item is a
        // file, including when no file item matched.
        var kind = issue.Category == IssueCategory.RegistryResidue
            ? ResidualTargetKind.RegistryKey
            : fileItem?.ItemType == FileSystemItemType.File ? ResidualTargetKind.File : ResidualTargetKind.Directory;
        // Evidence entries are trimmed only for the test, so the untrimmed text is kept as the
        // rule. If none matches and no registry item matched, the rule is empty and neither rule
        // check below succeeds.
        var rule = issue.Evidence.FirstOrDefault(value => RuleIdPattern().IsMatch(value.Trim()))
            ?? RegistryRuleId(registryItem);
        var isPathRule = kind is ResidualTargetKind.Directory or ResidualTargetKind.File
            && rule.StartsWith("SW-FOLDER-", StringComparison.OrdinalIgnoreCase);
        var isRegistryRule = kind == ResidualTargetKind.RegistryKey
            && rule.StartsWith("SW-REG-", StringComparison.OrdinalIgnoreCase);
        // Only file-system candidates can get this flag. Example: with the target at 2024, a file
        // at C:\A\B\x and a 2023 product installed at C:\A overlap, so this is true.
        var hasOtherVersion = fileItem is not null && installed.Any(product => !string.Equals(product.DetectedSolidWorksVersion, targetVersion, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(product.InstallLocation) && PathsOverlap(fileItem.FullPath, product.InstallLocation));
        var hasExactVersion = string.Equals(issue.Version, targetVersion, StringComparison.OrdinalIgnoreCase);
        var exactNameMatch = ContainsVersionToken(issue.Name, targetVersion);
        var registrySourceMatch = fileItem?.Evidence.Any(value => value.StartsWith("安装记录路径来源：", StringComparison.Ordinal)) == true;
        // Exclusivity requires the exact version, no overlap with another version's install
        // location, and either a version token in the name or an evidence line with the fixed
        // source prefix.
        var isExclusive = hasExactVersion && !hasOtherVersion && (exactNameMatch || registrySourceMatch);
        // A registry target is available whenever its item was found. A file target also has to be
        // unlocked and have AccessStatus "Readable".
        var available = kind == ResidualTargetKind.RegistryKey
            ? registryItem is not null
            : fileItem is not null && !fileItem.IsLocked && string.Equals(fileItem.AccessStatus, "Readable", StringComparison.OrdinalIgnoreCase);
        // Registry targets include the view, so the same key under different views yields
        // different targets and IDs.
        var target = registryItem is null ? issue.Name : $"{registryItem.Hive}|{registryItem.View}|{registryItem.KeyPath}";

        return new ResidualCandidate
        {
            Id = StableCandidateId(kind, target, rule),
            RuleId = rule,
            DisplayName = issue.Name,
            Target = target,
            Kind = kind,
            DetectedVersion = issue.Version,
            RiskLevel = issue.RiskLevel,
            RuleMatched = isPathRule || isRegistryRule,
            EvidenceComplete = available && issue.Evidence.Count > 0,
            HasExactTargetVersionEvidence = hasExactVersion,
            IsExclusiveToTargetVersion = isExclusive,
            TargetProductPresent = targetPresent,
            HasOtherVersionReference = hasOtherVersion,
            IsSharedComponent = issue.Category == IssueCategory.SharedComponent,
            IsProtectedData = issue.Category == IssueCategory.ProtectedUserData || fileItem?.IsProtected == true || registryItem?.IsProtected == true
                || kind == ResidualTargetKind.Directory && scan.ProtectedData.Any(item => IsSameOrDescendant(item.FullPath, issue.Name)),
            IsOtherDassaultSoftware = issue.Category == IssueCategory.OtherDassaultSoftware,
            IsProtectedRoot = IsExactProtectedRoot(issue.Name, kind),
            PathBoundaryValidated = kind == ResidualTargetKind.RegistryKey ? RegistryBoundaryValid(registryItem) : Path.IsPathFullyQualified(issue.Name),
            BackupRequired = true,
            BackupCapabilityAvailable = kind is ResidualTargetKind.Directory or ResidualTargetKind.File or ResidualTargetKind.RegistryKey,
            RollbackSupported = kind is ResidualTargetKind.Directory or ResidualTargetKind.File or ResidualTargetKind.RegistryKey,
            Evidence = issue.Evidence.ToList()
        };
    }

    /// <summary>
    /// The input is upper-cased, so IDs differ only by kind, target and rule, not by letter case,
    /// which matches the case-insensitive grouping in Create. Example: Directory, "C:\X" and
    /// "AB-01" hash "DIRECTORY|C:\X|AB-01". The ID keeps the first 20 hex digits, which is 80 bits
    /// of the SHA-256.
    /// </summary>
    private static string StableCandidateId(ResidualTargetKind kind, string target, string ruleId)
    {
        var source = $"{kind}|{target.Trim()}|{ruleId.Trim()}".ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        return "P4-" + Convert.ToHexString(bytes)[..20];
    }

    /// <summary>
    /// Maps the hive, and the view for HKLM, to a fixed rule ID. A null item or any other hive
    /// gives an empty string.
    /// </summary>
    private static string RegistryRuleId(RegistryItem? item) =>
        item?.Hive switch
        {
            "HKCU" => "SW-REG-HKCU-001",
            "HKLM" when item.View == "Registry32" => "SW-REG-HKLM32-001",
            "HKLM" => "SW-REG-HKLM-001",
            _ => string.Empty
        };

    /// <summary>
    /// The view is not compared, so the first item in scan order wins when a key exists under
    /// several views.
    /// </summary>
    private static bool RegistryIdentityEquals(RegistryItem item, string issueName) =>
        string.Equals(item.Hive + "\\" + item.KeyPath, issueName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key path must lie strictly below the fixed Software subkey, with a trailing separator,
    /// and the hive must be exactly "HKCU" or "HKLM".
    /// </summary>
    private static bool RegistryBoundaryValid(RegistryItem? item) =>
        item is { Hive: "HKCU" or "HKLM" }
        && item.KeyPath.StartsWith(@"Software\SolidWorks\", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(item.KeyPath, @"Software\SolidWorks", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The second path may be quoted or hold environment variables, and it is cleaned before
    /// comparing. Overlap means either path equals, or lies under, the other. A path that cannot be
    /// resolved counts as overlapping, which blocks exclusivity.
    /// </summary>
    private static bool PathsOverlap(string first, string second)
    {
        try
        {
            var firstPath = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar);
            var secondPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(second.Trim().Trim('"')))
                .TrimEnd(Path.DirectorySeparatorChar);
            return IsSameOrDescendant(firstPath, secondPath) || IsSameOrDescendant(secondPath, firstPath);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return true;
        }
    }

    /// <summary>
    /// Unresolvable paths never match, so such an issue gets no file item.
    /// </summary>
    private static bool PathEquals(string first, string second)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// The version must not touch a digit on either side. With version 2024, "C:\Apps\Tool 2024\x"
    /// matches and "C:\Apps\Tool 20241" does not. Regex throws a match-timeout exception after 100
    /// ms.
    /// </summary>
    private static bool ContainsVersionToken(string path, string version) =>
        Regex.IsMatch(
            path,
            $@"(?<!\d){Regex.Escape(version)}(?!\d)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Only exact roots count, and their subfolders do not. Example: "C:\" becomes "C:" after
    /// trimming, which equals its trimmed root, so it returns true. Relative paths and paths that
    /// cannot be resolved also return true.
    /// </summary>
    private static bool IsExactProtectedRoot(string value, ResidualTargetKind kind)
    {
        if (kind == ResidualTargetKind.RegistryKey)
        {
            var normalized = value.Replace('/', '\\').TrimEnd('\\');
            return normalized is @"HKCU\Software\SolidWorks" or @"HKLM\SOFTWARE\SolidWorks";
        }

        if (!Path.IsPathFullyQualified(value)) return true;
        try
        {
            var full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
            var root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return true;

            foreach (var special in new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.CommonDocuments
            })
            {
                // Folders that do not exist on this system come back empty and are skipped.
                var item = Environment.GetFolderPath(special);
                if (!string.IsNullOrWhiteSpace(item) && string.Equals(
                    full,
                    Path.GetFullPath(item).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The appended separator keeps "C:\AB" from counting as under "C:\A". The comparison ignores
    /// case and does no normalization itself.
    /// </summary>
    private static bool IsSameOrDescendant(string path, string root) =>
        string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The pattern needs uppercase letters or digits in at least two hyphen-joined segments, such
    /// as "AB-01". It is case-sensitive, so lowercase evidence is not taken as a rule.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]+(?:-[A-Z0-9]+)+$", RegexOptions.CultureInvariant)]
    private static partial Regex RuleIdPattern();
}
