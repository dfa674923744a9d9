/*
 * Confines registry key operations to two configured roots, one per hive, each required to sit
 * beneath Software\SWCleanFix\Phase4Validation. ValidateCandidate rejects flagged items and then
 * demands a key strictly below the hive's root, while ValidateExactRootForCleanup accepts only the
 * root itself. Both normalize through NormalizeKeyPath, so returned paths are trimmed and carry no
 * leading or trailing backslash.
 */
using SWCleanFix.Core.Enums;
using System.Linq;

namespace SWCleanFix.Core.Residual;

public sealed class FixedRegistrySandboxPolicy
{
    public FixedRegistrySandboxPolicy(string currentUserRoot, string localMachineRoot)
    {
        CurrentUserRoot = NormalizeRoot(currentUserRoot, nameof(currentUserRoot));
        LocalMachineRoot = NormalizeRoot(localMachineRoot, nameof(localMachineRoot));
    }

    public string CurrentUserRoot { get; }
    public string LocalMachineRoot { get; }

    public string ValidateCandidate(RegistryHiveTarget hive, string keyPath, bool isSharedComponent = false, bool hasOtherVersionReference = false, bool isProtected = false, bool isUncertain = false)
    {
        // The flags are checked before the path is normalized, so a flagged candidate is refused
        // even when its key path is also malformed.
        if (isSharedComponent || hasOtherVersionReference || isProtected || isUncertain) throw new InvalidOperationException("共享、其他版本引用、受保护或归属不确定的注册表项禁止处理。");
        var normalized = NormalizeKeyPath(keyPath);
        var root = RootFor(hive);
        // The root key itself is refused here, unlike the file policy: with root
        // "…\Phase4Validation\HKCU", the key "…\HKCU\App" passes, while "…\HKCU" and "…\HKCUX"
        // fail.
        if (string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase) || !normalized.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("注册表目标超出阶段四固定沙箱，拒绝操作。");
        return normalized;
    }

    public string ValidateExactRootForCleanup(RegistryHiveTarget hive, string keyPath)
    {
        var normalized = NormalizeKeyPath(keyPath);
        var root = RootFor(hive);
        if (!string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("只能清理对应注册表沙箱的精确根键。");
        return normalized;
    }

    public string RootFor(RegistryHiveTarget hive) => hive switch
    {
        RegistryHiveTarget.CurrentUser => CurrentUserRoot,
        RegistryHiveTarget.LocalMachine => LocalMachineRoot,
        _ => throw new ArgumentOutOfRangeException(nameof(hive))
    };

    private static string NormalizeRoot(string path, string parameterName)
    {
        var normalized = NormalizeKeyPath(path);
        // The required prefix ends with a backslash, so a root must be a subkey of
        // Phase4Validation, never that key itself.
        if (!normalized.StartsWith("Software\\SWCleanFix\\Phase4Validation\\", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("固定注册表沙箱必须位于 Software\\SWCleanFix\\Phase4Validation 下。", parameterName);
        return normalized;
    }

    private static string NormalizeKeyPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("注册表键路径不能为空。", nameof(path));
        var normalized = path.Trim().Trim('\\');
        // After outer backslashes are trimmed, this rejects forward slashes, empty segments from
        // doubled backslashes, "." and ".." segments, and control characters; "\Software\X\"
        // becomes "Software\X".
        if (normalized.Length == 0 || normalized.Contains('/', StringComparison.Ordinal) || normalized.Split('\\').Any(segment => string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." || segment.Any(char.IsControl))) throw new ArgumentException("注册表键路径无效。", nameof(path));
        return normalized;
    }
}
