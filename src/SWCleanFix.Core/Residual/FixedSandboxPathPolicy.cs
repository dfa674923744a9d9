/*
 * Holds one absolute sandbox directory and checks that a given path resolves inside it for payload
 * work, or exactly to it for cleanup. Every path is normalized with GetFullPath and trailing
 * separators are trimmed, so comparisons ignore case, relative segments and trailing slashes.
 */
namespace SWCleanFix.Core.Residual;
public sealed class FixedSandboxPathPolicy
{
    public FixedSandboxPathPolicy(string fixedRoot)
    {
        if (string.IsNullOrWhiteSpace(fixedRoot) || !Path.IsPathFullyQualified(fixedRoot)) throw new ArgumentException("固定沙箱根目录必须是绝对路径。", nameof(fixedRoot));
        FixedRoot = Normalize(fixedRoot);
        // A drive root normalizes to "C:", and GetPathRoot of that trimmed to "C:" is equal, so
        // the next check throws.
        var drive = Path.GetPathRoot(FixedRoot)?.TrimEnd(Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(drive) || string.Equals(FixedRoot, drive, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("固定沙箱不能是磁盘根目录。", nameof(fixedRoot));
    }
    public string FixedRoot { get; }
    public string ValidatePayloadPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidOperationException("沙箱目标必须是绝对路径。");
        var normalized = Normalize(path);
        // The root itself is accepted, and the separator suffix keeps a sibling such as "Sandbox2"
        // from matching a root named "Sandbox".
        if (!string.Equals(normalized, FixedRoot, StringComparison.OrdinalIgnoreCase) && !normalized.StartsWith(FixedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("目标超出阶段四固定文件沙箱，拒绝操作。");
        return normalized;
    }
    public string ValidateExactRootForCleanup(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new InvalidOperationException("清理目标必须是绝对路径。");
        var normalized = Normalize(path);
        if (!string.Equals(normalized, FixedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("只能清理阶段四固定沙箱的精确根目录。");
        return normalized;
    }
    /// <summary>
    /// This performs no validation of its own, so callers check for a fully qualified path before
    /// calling it.
    /// </summary>
    private static string Normalize(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
