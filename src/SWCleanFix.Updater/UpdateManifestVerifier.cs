/*
 * Validates signed program and rule-package manifests. Each Verify method checks schema, package
 * type, versions and field formats first, then builds canonical bytes and hands them to
 * UpdateTrustStore.Verify. VerifyProgramInstaller then compares a downloaded installer's size and
 * SHA256 against the signed values. All outcomes come back as a VerificationResult rather than an
 * exception.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SWCleanFix.Updater;

public static class UpdateManifestVerifier
{
    /// <summary>
    /// Checks run cheapest first, with the signature check last, and the first failure is returned.
    /// Example with current version 1.2.0: a manifest with Version 1.3.0 and minimum 1.0 passes,
    /// but Version 1.2.0 fails the not-higher check.
    /// </summary>
    public static VerificationResult VerifyProgram(ProgramUpdateManifest manifest, Version currentVersion, UpdateTrustStore trustStore)
    {
        if (manifest.SchemaVersion != 1 || !string.Equals(manifest.PackageType, "program", StringComparison.Ordinal))
            return VerificationResult.Failure("程序更新清单类型或架构版本无效。");
        if (!TryVersion(manifest.Version, out var availableVersion) ||
            !TryVersion(manifest.MinimumApplicationVersion, out var minimumVersion))
            return VerificationResult.Failure("程序更新版本格式无效。");
        if (minimumVersion > currentVersion) return VerificationResult.Failure("程序更新清单要求更高的当前应用版本。");
        if (availableVersion <= currentVersion) return VerificationResult.Failure("程序更新版本不高于当前版本。");
        if (!Uri.TryCreate(manifest.InstallerUri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return VerificationResult.Failure("程序安装包地址必须使用 HTTPS。");
        if (manifest.InstallerSize <= 0 || !IsSha256(manifest.InstallerSha256))
            return VerificationResult.Failure("程序安装包大小或 SHA256 无效。");
        return trustStore.Verify(manifest.KeyId, CanonicalProgram(manifest), manifest.Signature)
            ? VerificationResult.Success($"程序更新 {availableVersion} 的清单签名有效。")
            : VerificationResult.Failure("程序更新清单签名无效或签名密钥不受信任。");
    }

    public static VerificationResult VerifyProgramInstaller(
        ProgramUpdateManifest manifest,
        string installerPath,
        Version currentVersion,
        UpdateTrustStore trustStore)
    {
        // The manifest is re-verified first, so the installer is only compared against values that
        // passed the signature check.
        var manifestValidation = VerifyProgram(manifest, currentVersion, trustStore);
        if (!manifestValidation.IsValid) return manifestValidation;
        try
        {
            var info = new FileInfo(installerPath);
            // The cheap size comparison runs before the whole file is read and hashed.
            if (!info.Exists || info.Length != manifest.InstallerSize)
                return VerificationResult.Failure("程序安装包缺失或大小不符。");
            // ToHexString yields uppercase hex, so the case-insensitive comparison below still
            // accepts lowercase hashes in the manifest.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installerPath)));
            return string.Equals(hash, manifest.InstallerSha256, StringComparison.OrdinalIgnoreCase)
                ? VerificationResult.Success($"程序更新 {manifest.Version} 的安装包完整性有效。")
                : VerificationResult.Failure("程序安装包 SHA256 不匹配。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return VerificationResult.Failure("程序安装包无法校验：" + ex.Message);
        }
    }

    public static VerificationResult VerifyRules(RulePackageManifest manifest, Version currentVersion, UpdateTrustStore trustStore)
    {
        if (manifest.SchemaVersion != 1 || !string.Equals(manifest.PackageType, "rules", StringComparison.Ordinal))
            return VerificationResult.Failure("规则包清单类型或架构版本无效。");
        if (!TryVersion(manifest.Version, out var version) ||
            !TryVersion(manifest.MinimumApplicationVersion, out var minimumVersion))
            return VerificationResult.Failure("规则包版本格式无效。");
        if (minimumVersion > currentVersion) return VerificationResult.Failure("规则包要求更高的应用版本。");
        // Each file needs a safe path, a non-negative size and a 64-hex-digit hash, and an empty
        // list is rejected. Unlike programs, rules need not be newer than anything.
        if (manifest.Files.Count == 0 || manifest.Files.Any(file => !IsSafeRulePath(file.Path) || file.Size < 0 || !IsSha256(file.Sha256)))
            return VerificationResult.Failure("规则包文件清单无效。");
        // Duplicates are compared case-insensitively, so Rules/a.json and Rules/A.json count as
        // the same path.
        if (manifest.Files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Count)
            return VerificationResult.Failure("规则包文件清单包含重复路径。");
        return trustStore.Verify(manifest.KeyId, CanonicalRules(manifest), manifest.Signature)
            ? VerificationResult.Success($"规则包 {manifest.Version} 的清单签名有效。")
            : VerificationResult.Failure("规则包清单签名无效或签名密钥不受信任。");
    }

    /// <summary>
    /// These are the exact bytes the signature covers: the fields in a fixed order, joined by
    /// newlines, without the signature itself. The hash is uppercased so its letter case does not
    /// change the bytes.
    /// </summary>
    public static byte[] CanonicalProgram(ProgramUpdateManifest manifest)
    {
        return Encoding.UTF8.GetBytes(string.Join('\n',
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.PackageType,
            manifest.Version,
            manifest.MinimumApplicationVersion,
            manifest.InstallerUri,
            manifest.InstallerSize.ToString(CultureInfo.InvariantCulture),
            manifest.InstallerSha256.ToUpperInvariant(),
            manifest.KeyId));
    }

    public static byte[] CanonicalRules(RulePackageManifest manifest)
    {
        var lines = new List<string>
        {
            manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            manifest.PackageType,
            manifest.Version,
            manifest.MinimumApplicationVersion,
            manifest.KeyId
        };
        // Files are sorted ordinally by path, so manifest order does not matter. Each file becomes
        // one path|size|hash line, with backslashes turned into forward slashes.
        lines.AddRange(manifest.Files.OrderBy(file => file.Path, StringComparer.Ordinal).Select(file =>
            $"{file.Path.Replace('\\', '/')}|{file.Size.ToString(CultureInfo.InvariantCulture)}|{file.Sha256.ToUpperInvariant()}"));
        return Encoding.UTF8.GetBytes(string.Join('\n', lines));
    }

    /// <summary>
    /// Accepts only relative paths under Rules/ ending in .json. Example: Rules\x.json normalizes
    /// to Rules/x.json and passes, Rules/../x.json fails on the .. segment, and Rules//x.json fails
    /// on the empty segment.
    /// </summary>
    internal static bool IsSafeRulePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path)) return false;
        var normalized = path.Replace('\\', '/');
        // Excluding | and line breaks keeps each path to one unambiguous line in CanonicalRules.
        if (!normalized.StartsWith("Rules/", StringComparison.Ordinal) ||
            !normalized.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
            normalized.IndexOfAny(['|', '\r', '\n']) >= 0)
            return false;
        return !normalized.Split('/').Any(segment => segment is "" or "." or "..");
    }

    internal static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static bool TryVersion(string value, out Version? result) => Version.TryParse(value, out result);
}
