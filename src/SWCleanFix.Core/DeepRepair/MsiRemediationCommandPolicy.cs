/*
 * Builds the msiexec command for one remediation item after checking the item's gates and the log
 * path. Create throws on any failed check. Otherwise it returns the system msiexec.exe with a
 * fixed six-argument template and a four-hour timeout. The orchestrator independently re-verifies
 * that same template before running the command.
 */
using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>
/// 将已授权的 MSI 操作映射为结构化的官方 msiexec 命令。该类型只建模命令，
/// 生产中的显式执行流程会在模型门禁通过后独立包装。
/// </summary>
public sealed partial class MsiRemediationCommandPolicy
{
    /// <summary>为已授权 MSI 修复项创建结构化官方命令。</summary>
    /// <param name="item">已经通过命令门禁的修复项。</param>
    /// <param name="logPath">工具自身的详细日志路径，禁止写入 Windows Installer 缓存。</param>
    /// <returns>参数已保持结构化分离的不可变命令请求。</returns>
    public CommandExecutionRequest Create(MsiRemediationItem item, string logPath)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Only items marked command-eligible with a repair or uninstall disposition pass this
        // check.
        if (!item.CommandEligible || item.Disposition is not (
                MsiRemediationDisposition.SupportedRepair or MsiRemediationDisposition.SupportedUninstall))
        {
            throw new InvalidOperationException("该 MSI 项没有通过受支持命令生成门禁。");
        }

        // LocalPackagePresent is compared with true, so null counts as missing. A null ProductCode
        // is tested as an empty string and fails the pattern.
        if (item.InstallContext != ProductInstallContext.Machine
            || !ProductCodeRegex().IsMatch(item.ProductCode ?? string.Empty)
            || item.LocalPackagePresent != true
            || !item.LocalPackageValidated)
        {
            throw new InvalidDataException("MSI 命令要求机器上下文、规范 ProductCode 和已验证的 LocalPackage。");
        }

        // For example, C:\ev\op1.log passes, while C:\ev\op1.txt or a relative op1.log throws.
        if (!Path.IsPathFullyQualified(logPath)
            || !string.Equals(Path.GetExtension(logPath), ".log", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("MSI 详细日志必须使用绝对 .log 路径。", nameof(logPath));
        }

        var fullLogPath = Path.GetFullPath(logPath);
        if (fullLogPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new InvalidDataException("MSI 详细日志必须保存在本机证据目录，禁止 UNC 网络路径。");
        }

        var installerCache = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Installer");
        // IsUnderRoot matches only paths strictly below the Installer folder.
        if (IsUnderRoot(fullLogPath, installerCache))
        {
            throw new InvalidDataException("禁止把工具日志写入 Windows Installer 缓存目录。");
        }

        // The earlier check guarantees that any disposition other than SupportedRepair here is
        // SupportedUninstall.
        var mode = item.Disposition == MsiRemediationDisposition.SupportedRepair ? "/fa" : "/x";
        IReadOnlyList<string> arguments =
        [
            mode,
            item.ProductCode!,
            "/qn",
            "/norestart",
            "/L*v",
            fullLogPath
        ];
        // The four-hour timeout goes to the runner, which the orchestrator relies on to stop an
        // overlong msiexec.
        return new CommandExecutionRequest(
            Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            arguments,
            TimeSpan.FromHours(4));
    }

    private static bool IsUnderRoot(string path, string root)
    {
        // For example, the root C:\Windows\Installer becomes the prefix C:\Windows\Installer\.
        // That prefix matches C:\Windows\Installer\a.log but not C:\Windows\InstallerX\a.log.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        return path.StartsWith(normalizedRoot + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires a braced GUID with uppercase hex, such as {12345678-90AB-CDEF-1234-567890ABCDEF}.
    /// Lowercase hex is rejected because no IgnoreCase option is set.
    /// </summary>
    [GeneratedRegex(
        @"^\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}$",
        RegexOptions.CultureInvariant)]
    private static partial Regex ProductCodeRegex();
}
