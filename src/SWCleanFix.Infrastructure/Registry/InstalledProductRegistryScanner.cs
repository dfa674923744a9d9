/*
 * Finds installed products related to SOLIDWORKS or Dassault by reading the Windows uninstall
 * registry entries. ScanAsync runs ScanHive three times in sequence on a thread-pool task: the
 * machine hive in its 64-bit and 32-bit views, then the current user's hive. All three calls
 * append to one shared results list and one shared error list. Each matching entry becomes an
 * InstalledProduct that combines the rule provider's classification, a health evaluation and the
 * raw registry values. After the scans, the entries are de-duplicated by registry location and
 * sorted by display name, and any read error turns the outcome into a partial result.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Registry;

public sealed class InstalledProductRegistryScanner : IInstalledProductScanner
{
    /// <summary>
    /// Relative path opened under each hive's base key; it is also written into RegistryKeyPath,
    /// the evidence text and the error messages.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly IRuleProvider _rules;
    private readonly ILogger<InstalledProductRegistryScanner> _logger;

    public InstalledProductRegistryScanner(IRuleProvider rules, ILogger<InstalledProductRegistryScanner> logger)
    {
        _rules = rules;
        _logger = logger;
    }

    public Task<ModuleResult<IReadOnlyList<InstalledProduct>>> ScanAsync(CancellationToken cancellationToken)
    {
        // The registry API is synchronous, so the work runs on the thread pool. A token that is
        // already canceled stops the task before it starts, and inside the task cancellation is
        // checked once per subkey.
        return Task.Run(() =>
        {
            var results = new List<InstalledProduct>();
            var errors = new List<string>();

            ScanHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", results, errors, cancellationToken);
            ScanHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", results, errors, cancellationToken);
            // RegistryView.Default gives the view that matches the bitness of the current process.
            ScanHive(RegistryHive.CurrentUser, RegistryView.Default, "HKCU", results, errors, cancellationToken);

            // GroupBy keeps the first item added for each case-insensitive "hive|view|path" key,
            // so the scan order above decides which entry survives. Sorting by display name
            // happens only after de-duplication.
            var sorted = results
                .GroupBy(item => $"{item.RegistryHive}|{item.RegistryView}|{item.RegistryKeyPath}", StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            _logger.LogInformation("Found {Count} SOLIDWORKS or Dassault uninstall entries", sorted.Length);
            // Products that were read are returned even when errors occurred; Partial carries both
            // the products and the error messages.
            return errors.Count == 0
                ? ModuleResult<IReadOnlyList<InstalledProduct>>.Success(sorted)
                : ModuleResult<IReadOnlyList<InstalledProduct>>.Partial(sorted, errors);
        }, cancellationToken);
    }

    /// <summary>
    /// Errors are handled at two levels. An unreadable base key or Uninstall key adds one error for
    /// the whole hive, while a failure on a single product key adds an error and moves on to the
    /// next subkey. OperationCanceledException is outside both filters, so it propagates and ends
    /// the scan.
    /// </summary>
    private void ScanHive(
        RegistryHive hive,
        RegistryView view,
        string hiveName,
        List<InstalledProduct> results,
        List<string> errors,
        CancellationToken cancellationToken)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(UninstallPath, writable: false);
            // A missing Uninstall key adds no products and no error.
            if (uninstallKey is null)
            {
                return;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    using var productKey = uninstallKey.OpenSubKey(subKeyName, writable: false);
                    // Only string values count as a name. A subkey that is deleted after
                    // enumeration (productKey null), or a DisplayName of another registry type,
                    // yields null and the entry is skipped.
                    var displayName = productKey?.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        continue;
                    }

                    var displayVersion = productKey?.GetValue("DisplayVersion")?.ToString();
                    var publisher = productKey?.GetValue("Publisher")?.ToString();
                    // Classification runs before the remaining values are read, so unrelated
                    // entries cost only these three reads.
                    var decision = _rules.ClassifyProduct(displayName, publisher, displayVersion);
                    if (!decision.IsSolidWorksRelated && !decision.IsDassaultRelated)
                    {
                        continue;
                    }

                    var productCode = productKey?.GetValue("ProductCode")?.ToString();
                    // When there is no ProductCode value, a subkey name that parses as a GUID is
                    // used instead. For example, "{0A1B2C3D-0000-0000-0000-000000000000}" is taken
                    // as the code, but a name like "SolidWorks Installation Manager" leaves it
                    // empty.
                    if (string.IsNullOrWhiteSpace(productCode) && Guid.TryParse(subKeyName, out _))
                    {
                        productCode = subKeyName;
                    }
                    var installLocation = productKey?.GetValue("InstallLocation")?.ToString();
                    var uninstallString = productKey?.GetValue("UninstallString")?.ToString();
                    var quietUninstallString = productKey?.GetValue("QuietUninstallString")?.ToString();
                    // A missing value, or one Convert.ToInt64 cannot handle, counts as 0, so only
                    // a value that converts to exactly 1 marks a Windows Installer entry.
                    var isWindowsInstaller = ConvertToInt64(productKey?.GetValue("WindowsInstaller")) == 1;
                    // The stored State, RiskLevel and RecommendedAction come from this evaluation,
                    // not directly from the classification.
                    var health = UninstallRecordHealthEvaluator.Evaluate(
                        isWindowsInstaller,
                        uninstallString,
                        quietUninstallString,
                        installLocation,
                        decision.RiskLevel,
                        decision.RecommendedAction,
                        decision.IsProtected);

                    // Id example: hive HKLM, view Registry64 and subkey "ABC" give
                    // "HKLM-Registry64-ABC". Evidence lists the classification items first, then
                    // the registry source line, then the health items.
                    results.Add(new InstalledProduct
                    {
                        Id = $"{hiveName}-{view}-{subKeyName}",
                        DisplayName = displayName,
                        DisplayVersion = displayVersion,
                        Publisher = publisher,
                        ProductCode = productCode,
                        InstallLocation = installLocation,
                        InstallSource = productKey?.GetValue("InstallSource")?.ToString(),
                        InstallDate = productKey?.GetValue("InstallDate")?.ToString(),
                        UninstallString = uninstallString,
                        QuietUninstallString = quietUninstallString,
                        ModifyPath = productKey?.GetValue("ModifyPath")?.ToString(),
                        IsWindowsInstaller = isWindowsInstaller,
                        EstimatedSizeKb = ConvertToNullableInt64(productKey?.GetValue("EstimatedSize")),
                        RegistryKeyPath = $@"{UninstallPath}\{subKeyName}",
                        RegistryHive = hiveName,
                        RegistryView = view.ToString(),
                        InstallContext = hive == RegistryHive.LocalMachine
                            ? ProductInstallContext.Machine
                            : ProductInstallContext.UserUnmanaged,
                        State = health.State,
                        DetectedSolidWorksVersion = decision.Version,
                        DetectedProduct = decision.Product,
                        IsSolidWorksRelated = decision.IsSolidWorksRelated,
                        IsDassaultRelated = decision.IsDassaultRelated,
                        IsSharedComponent = decision.IsShared,
                        IsProtected = decision.IsProtected,
                        RiskLevel = health.RiskLevel,
                        RecommendedAction = health.RecommendedAction,
                        Evidence = decision.Evidence
                            .Concat(new[] { $"注册表来源：{hiveName} ({view})\\{UninstallPath}\\{subKeyName}" })
                            .Concat(health.Evidence)
                            .ToList()
                    });
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                    // Records the failing subkey and lets the loop continue with the next one.
                    errors.Add($"无法读取 {hiveName} ({view})\\{UninstallPath}\\{subKeyName}：{ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Hive-level failure: no products from this hive are kept beyond those already added
            // before the exception.
            errors.Add($"无法读取 {hiveName} ({view})\\{UninstallPath}：{ex.Message}");
        }
    }

    /// <summary>
    /// Returns 0 for null and for any value Convert.ToInt64 rejects, for example a byte array or
    /// the string "yes".
    /// </summary>
    private static long ConvertToInt64(object? value)
    {
        try
        {
            return value is null ? 0L : Convert.ToInt64(value);
        }
        catch (Exception) when (value is not null)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Returns null both for an absent value and for one that cannot be converted, so a missing
    /// EstimatedSize stays distinct from a size of 0.
    /// </summary>
    private static long? ConvertToNullableInt64(object? value)
    {
        try
        {
            return value is null ? null : Convert.ToInt64(value);
        }
        catch (Exception) when (value is not null)
        {
            return null;
        }
    }
}
