/*
 * Verifies an installed rule package in four stages, and any failure stops the checks. It reads
 * rule-package.json with case-insensitive property names, then lets UpdateManifestVerifier check
 * the manifest against the application version and trust store. Next, each listed file must exist
 * with the stated size and SHA256. Finally, no file under Rules may be missing from the manifest.
 * Read, access and JSON errors become a failure result instead of an exception.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SWCleanFix.Updater;

/// <summary>
/// 已安装的外部规则包：包根目录下的 rule-package.json 清单和 Rules/*.json 文件。
/// 只有清单签名、版本和每个文件的大小与 SHA256 全部通过校验时，规则包才可使用。
/// </summary>
public sealed class RulePackageManager
{
    public const string ManifestFileName = "rule-package.json";

    private readonly Version _applicationVersion;
    private readonly UpdateTrustStore _trustStore;

    public RulePackageManager(string packageRoot, Version applicationVersion, UpdateTrustStore trustStore)
    {
        PackageRoot = packageRoot;
        _applicationVersion = applicationVersion;
        _trustStore = trustStore;
    }

    public string PackageRoot { get; }

    public string RulesDirectory => Path.Combine(PackageRoot, "Rules");

    public bool IsInstalled => File.Exists(Path.Combine(PackageRoot, ManifestFileName));

    public VerificationResult VerifyInstalled()
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<RulePackageManifest>(
                File.ReadAllText(Path.Combine(PackageRoot, ManifestFileName)),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // JSON whose content is the literal null deserializes to null, so that case is caught
            // here.
            if (manifest is null) return VerificationResult.Failure("规则包清单为空。");
            var manifestResult = UpdateManifestVerifier.VerifyRules(manifest, _applicationVersion, _trustStore);
            if (!manifestResult.IsValid) return manifestResult;

            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                // Backslashes become forward slashes before joining, so "Rules\a.json" resolves to
                // the full path of Rules/a.json under the package root.
                var path = Path.GetFullPath(Path.Combine(PackageRoot, file.Path.Replace('\\', '/')));
                listed.Add(path);
                var info = new FileInfo(path);
                // The size is compared first, so a file of the wrong length is rejected without
                // being read and hashed.
                if (!info.Exists || info.Length != file.Size)
                    return VerificationResult.Failure($"规则包文件缺失或大小不符：{file.Path}");
                // ToHexString produces uppercase hex, and the case-insensitive comparison below
                // also accepts lowercase manifest hashes.
                var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
                if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    return VerificationResult.Failure($"规则包文件 SHA256 不匹配：{file.Path}");
            }

            // Only files under Rules are searched for extras. Paths are normalized the same way as
            // the listed set, so they compare equal regardless of case.
            var unlisted = Directory.Exists(RulesDirectory)
                ? Directory.EnumerateFiles(RulesDirectory, "*", SearchOption.AllDirectories)
                    .FirstOrDefault(path => !listed.Contains(Path.GetFullPath(path)))
                : null;
            // On success, the manifest verifier's own result is returned, so its message reaches
            // the caller.
            return unlisted is null
                ? manifestResult
                : VerificationResult.Failure($"规则包目录包含清单未列出的文件：{Path.GetFileName(unlisted)}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return VerificationResult.Failure("规则包无法读取：" + ex.Message);
        }
    }
}
