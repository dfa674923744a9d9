/*
 * Checks a file quarantine request against a series of rules and returns the normalized full path
 * when every rule passes. It throws InvalidOperationException at the first rule that fails. Checks
 * run from the request flags and risk level, to the path's shape, then to forbidden locations. The
 * Windows folder and the tool's own backup, quarantine and base directories are refused with all
 * their contents, while several well-known folders are refused only as exact matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Security;

/// <summary>
/// Defines the central safety rules for repair operations.
/// </summary>
public sealed class RepairSafetyPolicy : IRepairSafetyPolicy
{
    /// <summary>
    /// Callers should act on the returned path, not request.SourcePath, because it is the form that
    /// every check was applied to.
    /// </summary>
    public string ValidateFileQuarantine(FileQuarantineRequest request, RepairStorageOptions storageOptions)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(storageOptions);

        if (string.IsNullOrWhiteSpace(request.RuleId))
        {
            throw new InvalidOperationException("隔离操作必须关联有效 RuleId。 ");
        }

        // Any single one of these flags blocks quarantine, whatever the risk level.
        if (request.IsProtected || request.IsSharedComponent || request.IsOtherDassaultSoftware || request.IsUncertain)
        {
            throw new InvalidOperationException("保护数据、共享组件、其他 Dassault 软件或归属不确定项目禁止进入隔离。 ");
        }

        // Only Critical and High are rejected here; other levels continue to the path checks.
        if (request.RiskLevel is RiskLevel.Critical or RiskLevel.High)
        {
            throw new InvalidOperationException($"风险等级 {request.RiskLevel} 的项目禁止自动进入隔离。 ");
        }

        // Relative paths are rejected outright, so the result never depends on the current working
        // directory.
        if (string.IsNullOrWhiteSpace(request.SourcePath) || !Path.IsPathFullyQualified(request.SourcePath))
        {
            throw new InvalidOperationException("隔离目标必须是明确的绝对路径。 ");
        }

        // GetFullPath collapses segments such as "..", so a path like C:\Temp\..\Windows is
        // checked as C:\Windows. Trimming the trailing separator keeps later comparisons
        // consistent.
        var normalized = Path.GetFullPath(request.SourcePath).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(normalized);
        // Example: D:\ trims to D:, and the root D:\ also trims to D:, so the two match and the
        // drive root is refused.
        if (string.IsNullOrWhiteSpace(root) || string.Equals(normalized, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("禁止隔离磁盘根目录。 ");
        }

        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windowsFolder.Length > 0 && IsSameOrDescendant(normalized, Path.GetFullPath(windowsFolder).TrimEnd(Path.DirectorySeparatorChar)))
        {
            throw new InvalidOperationException("禁止隔离 Windows 系统目录中的任何内容。 ");
        }

        foreach (var reservedRoot in GetReservedRoots(storageOptions))
        {
            if (IsSameOrDescendant(normalized, reservedRoot))
            {
                throw new InvalidOperationException("禁止隔离 SWCleanFix 自身的备份、隔离或程序目录。 ");
            }
        }

        // These folders are refused only as exact matches; a subfolder such as a vendor directory
        // under Program Files passes this loop.
        foreach (var protectedRoot in GetExactProtectedRoots())
        {
            if (string.Equals(normalized, protectedRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"禁止隔离受保护根目录：{protectedRoot}。 ");
            }
        }

        return normalized;
    }

    private static IEnumerable<string> GetReservedRoots(RepairStorageOptions options)
    {
        yield return Path.GetFullPath(options.BackupRoot).TrimEnd(Path.DirectorySeparatorChar);
        yield return Path.GetFullPath(options.QuarantineRoot).TrimEnd(Path.DirectorySeparatorChar);
        // The running application's own directory is reserved along with the configured storage
        // roots.
        yield return Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
    }

    private static IEnumerable<string> GetExactProtectedRoots()
    {
        foreach (var candidate in new[]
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
            var value = Environment.GetFolderPath(candidate);
            // Folders that are unavailable on this system come back empty and are skipped.
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
            }
        }
    }

    /// <summary>
    /// Appending a separator to the root keeps sibling names from matching. With root C:\Windows,
    /// C:\Windows\System32 matches but C:\WindowsApps does not.
    /// </summary>
    private static bool IsSameOrDescendant(string path, string root)
        => string.Equals(path, root, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
