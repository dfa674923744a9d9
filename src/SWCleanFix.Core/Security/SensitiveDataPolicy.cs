/*
 * Decides whether a registry value should be hidden, using case-insensitive substring matches
 * against fixed marker lists: first the key path, then the value name. RedactedValue holds a fixed
 * placeholder string.
 */
using System;
using System.Linq;

namespace SWCleanFix.Core.Security;

public static class SensitiveDataPolicy
{
    public const string RedactedValue = "[REDACTED]";

    public static bool ShouldRedactRegistryValue(string keyPath, string valueName)
    {
        var normalizedPath = Normalize(keyPath);
        if (SensitiveKeyMarkers.Any(marker => normalizedPath.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A null value name counts as empty and matches no marker.
        var normalizedName = valueName?.Trim() ?? string.Empty;
        return SensitiveValueMarkers.Any(marker => normalizedName.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns slashes into backslashes and adds one leading backslash. For example,
    /// SOFTWARE/Vendor/Licenses becomes \software\vendor\licenses, so a \licenses marker matches
    /// even when that name is the first segment.
    /// </summary>
    private static string Normalize(string value)
        => (@"\" + value.Replace('/', '\\').Trim('\\')).ToLowerInvariant();

    private static readonly string[] SensitiveKeyMarkers =
    [
        @"\licenses",
        @"\serial numbers",
        @"\credentials",
        @"\passwords",
        @"\activation"
    ];

    private static readonly string[] SensitiveValueMarkers =
    [
        "serial",
        "password",
        "credential",
        "licensekey",
        "license key",
        "productkey",
        "product key",
        "activationkey",
        "activation key"
    ];
}
