/*
 * Plain data types for signed update packages, with no logic beyond two factory methods. A rule
 * manifest lists files with size and SHA-256 hash, and a program manifest points at one installer
 * with its hash and size. Both carry a KeyId that can be matched against the PEM public keys in a
 * trusted key file. VerificationResult and RuleDirectorySelection carry outcomes back to callers.
 */
namespace SWCleanFix.Updater;

public sealed class RulePackageManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageType { get; set; } = "rules";
    public string Version { get; set; } = string.Empty;
    public string MinimumApplicationVersion { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list rather than null, so a new manifest has zero file entries.
    /// </summary>
    public List<UpdateFileEntry> Files { get; set; } = new();
    public string Signature { get; set; } = string.Empty;
}

public sealed class UpdateFileEntry
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class TrustedUpdateKey
{
    public string KeyId { get; set; } = string.Empty;
    public string PublicKeyPem { get; set; } = string.Empty;
}

public sealed class TrustedUpdateKeyFile
{
    public int SchemaVersion { get; set; }
    public List<TrustedUpdateKey> Keys { get; set; } = new();
}

public sealed class ProgramUpdateManifest
{
    public int SchemaVersion { get; set; } = 1;
    public string PackageType { get; set; } = "program";
    public string Version { get; set; } = string.Empty;
    public string MinimumApplicationVersion { get; set; } = string.Empty;
    public string InstallerUri { get; set; } = string.Empty;
    public string InstallerSha256 { get; set; } = string.Empty;
    public long InstallerSize { get; set; }
    public string KeyId { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}

public sealed class UpdatePreferences
{
    /// <summary>
    /// A new instance leaves this false, so automatic checks stay off until it is set.
    /// </summary>
    public bool AutomaticUpdateChecksEnabled { get; set; }
}

public sealed record VerificationResult(bool IsValid, string Message)
{
    /// <summary>
    /// The two factories fix IsValid, so callers pass only the message.
    /// </summary>
    public static VerificationResult Success(string message) => new(true, message);
    public static VerificationResult Failure(string message) => new(false, message);
}

public sealed record RuleDirectorySelection(
    string DirectoryPath,
    bool UsesExternalPackage,
    string Status,
    IReadOnlyList<string> SafetyErrors);
