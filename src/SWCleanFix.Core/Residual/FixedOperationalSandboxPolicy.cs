/*
 * Validates file, shortcut and process operations against one fixed sandbox directory, returning a
 * normalized path or throwing InvalidOperationException. The constructor wraps the root in a
 * FixedSandboxPathPolicy and stores the expected executable's normalized path, upper-cased hash
 * and trimmed publisher token. Shortcut and temporary-file checks go through ValidateSectionFile,
 * which first confines the path to the root and then to a Payload\<section> subfolder. Process
 * termination is allowed only when the candidate matches the batch record and the stored
 * executable identity.
 */
using System.Security.Cryptography;

namespace SWCleanFix.Core.Residual;
public sealed class FixedOperationalSandboxPolicy
{
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, which returns only the last
    /// extension, so "a.log.txt" yields ".txt" and is rejected.
    /// </summary>
    private static readonly string[] AllowedTemporaryExtensions = [".log", ".tmp", ".dmp"];
    private readonly FixedSandboxPathPolicy _pathPolicy;
    private readonly string _trustedProcessPath;
    private readonly string _trustedProcessHash;
    private readonly string _trustedPublisherToken;

    public FixedOperationalSandboxPolicy(string fixedRoot, string trustedProcessPath, string trustedProcessSha256, string trustedPublisherToken)
    {
        _pathPolicy = new FixedSandboxPathPolicy(fixedRoot);
        if (string.IsNullOrWhiteSpace(trustedProcessPath) || !Path.IsPathFullyQualified(trustedProcessPath)) throw new ArgumentException("可信测试进程必须使用绝对路径。", nameof(trustedProcessPath));
        // Sixty-four hex characters encode the 32 bytes of a SHA-256 digest, and this check lets
        // Convert.FromHexString on the stored side succeed later.
        if (string.IsNullOrWhiteSpace(trustedProcessSha256) || trustedProcessSha256.Length != 64 || !trustedProcessSha256.All(Uri.IsHexDigit)) throw new ArgumentException("可信测试进程必须提供有效 SHA256。", nameof(trustedProcessSha256));
        if (string.IsNullOrWhiteSpace(trustedPublisherToken)) throw new ArgumentException("可信测试进程必须提供发布者标识。", nameof(trustedPublisherToken));
        _trustedProcessPath = Normalize(trustedProcessPath);
        _trustedProcessHash = trustedProcessSha256.ToUpperInvariant();
        _trustedPublisherToken = trustedPublisherToken.Trim();
    }
    public string FixedRoot => _pathPolicy.FixedRoot;
    /// <summary>
    /// Checks run in a fixed order (batch ownership, PID and start time, path, hash, then signature
    /// and publisher), and the first failure throws, so a returned value means every check passed.
    /// </summary>
    public string ValidateProcessTermination(SyntheticProcessIdentity candidate, int expectedProcessId, DateTime expectedStartTimeUtc)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        if (!candidate.CreatedByCurrentBatch) throw new InvalidOperationException("只有当前批次自行启动的合成进程才允许结束。");
        // Requiring the start time as well as the PID keeps a different process that later reuses
        // the same PID from matching the batch record.
        if (candidate.ProcessId <= 0 || candidate.ProcessId != expectedProcessId || candidate.StartTimeUtc != expectedStartTimeUtc) throw new InvalidOperationException("进程 PID 或启动时间与批次记录不一致。");
        var path = Normalize(candidate.ExecutablePath);
        if (!string.Equals(path, _trustedProcessPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("进程可执行文件路径未经验证。");
        // Convert.FromHexString throws FormatException on a candidate hash that is not valid hex,
        // and FixedTimeEquals returns false when the byte lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(candidate.ExecutableSha256), Convert.FromHexString(_trustedProcessHash))) throw new InvalidOperationException("进程可执行文件 SHA256 与批次记录不一致。");
        // The publisher test is a case-insensitive substring match, so the token "Lab" accepts a
        // publisher of "Test Lab Ltd".
        if (!candidate.SignatureTrusted || string.IsNullOrWhiteSpace(candidate.Publisher) || !candidate.Publisher.Contains(_trustedPublisherToken, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("进程签名或发布者未经验证。");
        return path;
    }
    public string ValidateShortcut(string shortcutPath, string targetPath) => ValidateLink(shortcutPath, targetPath, "Shortcuts");
    public string ValidateStartupShortcut(string shortcutPath, string targetPath) => ValidateLink(shortcutPath, targetPath, "Startup");
    public string ValidateTemporaryFile(string path, DateTime lastWriteTimeUtc, DateTime utcNow)
    {
        var normalized = ValidateSectionFile(path, "Temp");
        var extension = Path.GetExtension(normalized);
        if (!AllowedTemporaryExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("仅允许处理固定沙箱中的 .log、.tmp 或 .dmp 文件。");
        // A file exactly 24 hours old passes; with utcNow at 10:00, a file written at 09:59 the
        // previous day passes and one written at 10:01 is rejected.
        if (lastWriteTimeUtc > utcNow.AddHours(-24)) throw new InvalidOperationException("最近 24 小时内的临时文件必须保留。");
        return normalized;
    }
    public string ValidateExactRootForCleanup(string path) => _pathPolicy.ValidateExactRootForCleanup(path);
    private string ValidateLink(string shortcutPath, string targetPath, string section)
    {
        var normalized = ValidateSectionFile(shortcutPath, section);
        if (!string.Equals(Path.GetExtension(normalized), ".lnk", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("固定快捷方式必须使用 .lnk 扩展名。");
        // The link target only has to lie under the sandbox root, not under the section folder,
        // and its normalized form is discarded.
        _pathPolicy.ValidatePayloadPath(targetPath);
        return normalized;
    }
    private string ValidateSectionFile(string path, string section)
    {
        var normalized = _pathPolicy.ValidatePayloadPath(path);
        var root = Normalize(Path.Combine(FixedRoot, "Payload", section));
        // Appending the separator stops prefix matches on siblings, so a section root ending in
        // Payload\Temp accepts Payload\Temp\a.log but rejects Payload\TempOld\a.log; the section
        // folder itself is also accepted.
        if (!string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase) && !normalized.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"目标不在固定 {section} 沙箱中。");
        return normalized;
    }
    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidOperationException("路径必须是绝对路径。");
        // GetFullPath collapses "." and ".." segments before any prefix test, and trimming
        // trailing separators makes "X\" and "X" compare equal.
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
