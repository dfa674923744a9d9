/*
 * Reads the SOLIDWORKS and Dassault Systemes registry trees read-only and turns each value, or
 * each key that has no values, into a RegistryItem with a risk level and a recommended action.
 * ScanAsync runs on a thread-pool task and visits the fixed roots in order. For each root,
 * ScanRoot opens the key and WalkKey recurses depth-first through the subkeys, adding to one item
 * list and one message list shared by all roots. Read and access failures become messages rather
 * than exceptions, so one unreadable key never stops the scan. Only cancellation can end it early.
 */
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Security;

namespace SWCleanFix.Infrastructure.Registry;

public sealed class SolidWorksRegistryScanner : IRegistryScanner
{
    /// <summary>
    /// HKLM appears twice per path because the 64-bit and 32-bit views are separate trees, and HKCU
    /// uses the default view. Exactly one of the two flags is set per row, and that flag drives the
    /// whole risk classification in CreateItem.
    /// </summary>
    private static readonly RegistryRoot[] Roots =
    [
        new(RegistryHive.CurrentUser, RegistryView.Default, "HKCU", @"Software\SolidWorks", true, false),
        new(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", @"SOFTWARE\SolidWorks", true, false),
        new(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", @"SOFTWARE\SolidWorks", true, false),
        new(RegistryHive.CurrentUser, RegistryView.Default, "HKCU", @"Software\Dassault Systemes", false, true),
        new(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", @"SOFTWARE\Dassault Systemes", false, true),
        new(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", @"SOFTWARE\Dassault Systemes", false, true)
    ];
    /// <summary>
    /// WalkKey compares this against the item total shared by all roots, so the effective cap is
    /// 25,000 × 6 = 150,000 items across the whole scan.
    /// </summary>
    private const int MaximumItemsPerRoot = 25_000;
    private const int MaximumDepth = 16;
    private readonly IRuleProvider _rules;
    private readonly ILogger<SolidWorksRegistryScanner> _logger;

    public SolidWorksRegistryScanner(IRuleProvider rules, ILogger<SolidWorksRegistryScanner> logger)
    {
        _rules = rules;
        _logger = logger;
    }

    public Task<ModuleResult<IReadOnlyList<RegistryItem>>> ScanAsync(CancellationToken cancellationToken)
        => Task.Run<ModuleResult<IReadOnlyList<RegistryItem>>>(() =>
        {
            var items = new List<RegistryItem>();
            var messages = new List<string>();
            foreach (var root in Roots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ScanRoot(root, items, messages, cancellationToken);
            }
            _logger.LogInformation("Read {Count} SOLIDWORKS/Dassault registry values", items.Count);
            // Any message, including a limit hit, turns the result into Partial. Duplicate
            // messages are collapsed and at most 200 are kept.
            return messages.Count == 0
                ? ModuleResult<IReadOnlyList<RegistryItem>>.Success(items)
                : ModuleResult<IReadOnlyList<RegistryItem>>.Partial(items, messages.Distinct().Take(200));
        }, cancellationToken);

    private void ScanRoot(RegistryRoot root, List<RegistryItem> items, List<string> messages, CancellationToken cancellationToken)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(root.Hive, root.View);
            // The key is opened without write access, and a root that is absent on this machine is
            // skipped without any message.
            using var key = baseKey.OpenSubKey(root.Path, false);
            if (key is null) return;
            WalkKey(key, root, root.Path, 0, items, messages, cancellationToken);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            messages.Add($"无法读取 {root.HiveName} ({root.View})\\{root.Path}：{ex.Message}");
        }
    }

    private void WalkKey(
        RegistryKey key,
        RegistryRoot root,
        string keyPath,
        int depth,
        List<RegistryItem> items,
        List<string> messages,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The root key is depth 0, so keys down to depth 16 are read. A key at depth 17 adds a
        // message and is not read, and neither are its children.
        if (depth > MaximumDepth || items.Count >= MaximumItemsPerRoot * Roots.Length)
        {
            messages.Add($"注册表扫描达到安全限制：{root.HiveName} ({root.View})\\{keyPath}");
            return;
        }

        string[] valueNames;
        try { valueNames = key.GetValueNames(); }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            messages.Add($"无法枚举注册表值 {root.HiveName}\\{keyPath}：{ex.Message}");
            return;
        }

        // A key with no values still yields one item with a null name, kind and value, so empty
        // keys show up in the report.
        if (valueNames.Length == 0)
            items.Add(CreateItem(root, keyPath, null, null, null));

        foreach (var valueName in valueNames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var kind = key.GetValueKind(valueName).ToString();
                // The policy is checked before GetValue, so a sensitive value is never read and
                // only the redaction marker is stored. DoNotExpandEnvironmentNames keeps %VAR%
                // text in expandable strings as written.
                var isValueRedacted = SensitiveDataPolicy.ShouldRedactRegistryValue(keyPath, valueName);
                var value = isValueRedacted ? SensitiveDataPolicy.RedactedValue : key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                items.Add(CreateItem(root, keyPath, valueName, kind, value, isValueRedacted));
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // A failure on one value is recorded and the loop moves on, while a failure to
                // enumerate the names returns from the whole key.
                messages.Add($"无法读取注册表值 {root.HiveName}\\{keyPath}\\{valueName}：{ex.Message}");
            }
        }

        string[] subKeys;
        try { subKeys = key.GetSubKeyNames(); }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            messages.Add($"无法枚举注册表子项 {root.HiveName}\\{keyPath}：{ex.Message}");
            return;
        }

        foreach (var subKeyName in subKeys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each child handle is disposed as soon as its own subtree has been walked, so
                // only one open handle per depth level exists at a time.
                using var child = key.OpenSubKey(subKeyName, false);
                if (child is not null)
                    WalkKey(child, root, keyPath + "\\" + subKeyName, depth + 1, items, messages, cancellationToken);
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                messages.Add($"无法打开注册表子项 {root.HiveName}\\{keyPath}\\{subKeyName}：{ex.Message}");
            }
        }
    }

    private sealed record RegistryRoot(
        RegistryHive Hive,
        RegistryView View,
        string HiveName,
        string Path,
        bool IsSolidWorks,
        bool IsDassault);

    private RegistryItem CreateItem(
        RegistryRoot root,
        string keyPath,
        string? name,
        string? kind,
        object? value,
        bool isValueRedacted = false)
    {
        // The version is looked for in both the key path and the value text. For a null value or a
        // redacted value, only the path or the redaction marker is seen.
        var version = _rules.DetectVersion(new[] { keyPath, value?.ToString() });
        return new RegistryItem
        {
            Hive = root.HiveName,
            View = root.View.ToString(),
            KeyPath = keyPath,
            ValueName = name,
            ValueType = kind,
            ValueData = value,
            IsValueRedacted = isValueRedacted,
            DetectedProduct = root.IsSolidWorks ? "SOLIDWORKS" : "Dassault Systemes（仅检测）",
            DetectedVersion = version,
            IsSolidWorksRelated = root.IsSolidWorks,
            IsDassaultRelated = root.IsDassault,
            IsProtected = root.IsDassault,
            RiskLevel = root.IsDassault ? RiskLevel.High : RiskLevel.Medium,
            RecommendedAction = root.IsDassault ? RecommendedAction.Preserve : RecommendedAction.BackupThenQuarantine,
            Evidence = BuildEvidence(root, isValueRedacted)
        };
    }

    private static List<string> BuildEvidence(RegistryRoot root, bool isValueRedacted)
    {
        var evidence = new List<string>
        {
            root.IsDassault
                ? "Dassault Systemes 区域只检测，不默认判断为 SOLIDWORKS 残留"
                : $"明确的 SOLIDWORKS 注册表扫描根：{root.HiveName}\\{root.Path}"
        };
        if (isValueRedacted) evidence.Add("敏感注册表值未读取，报告仅保留脱敏标记");
        return evidence;
    }
}
