/*
 * Re-checks an authorized uninstall step immediately before execution and produces the exact
 * process request. Create recomputes the command fingerprint from the step's fields, rehashes the
 * executable and any support file with SHA-256, and requires an absolute log path. Only if all of
 * these match does it pick the argument list by executable file name; anything else throws.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

/// <summary>
/// 把已授权的卸载步骤转换为要运行的命令：msiexec 使用 /x、静默、不重启和详细日志；
/// 官方 sldIM.exe 使用其固定的 /remove 清单参数。命令、可执行文件或清单与步骤指纹不一致时拒绝。
/// </summary>
public sealed partial class UninstallExecutionCommandPolicy : IUninstallExecutionCommandPolicy
{
    /// <summary>
    /// Applies to both msiexec and sldIM.exe requests.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromHours(4);

    public CommandExecutionRequest Create(UninstallExecutionStep step, string logPath)
    {
        ArgumentNullException.ThrowIfNull(step);
        var fingerprint = UninstallPlanFingerprint.ComputeCommand(new UninstallCommandCandidate
        {
            Source = step.CommandSource,
            ExecutablePath = step.ExecutablePath,
            Arguments = step.Arguments,
            ProductCode = step.ProductCode
        });
        // Compared ignoring case against the fingerprint stored at authorization; a mismatch
        // throws before any file is hashed.
        if (!string.Equals(fingerprint, step.CommandFingerprint, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("卸载命令与授权时的命令指纹不一致。");
        // Hashes are upper-case hex and compared ignoring case; a missing file fails in
        // File.OpenRead rather than with this message.
        if (!string.Equals(HashFile(step.ExecutablePath), step.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("卸载程序文件在授权后发生变化。");
        if (step.SupportFilePath is not null && !string.Equals(HashFile(step.SupportFilePath), step.SupportFileSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("官方安装管理器清单在授权后发生变化。");
        if (!Path.IsPathFullyQualified(logPath))
            throw new ArgumentException("卸载日志必须使用绝对路径。", nameof(logPath));

        var fileName = Path.GetFileName(step.ExecutablePath);
        if (string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            // The code must be a braced upper-case GUID, because the pattern is case-sensitive,
            // and must occur in the recorded arguments, although those arguments are not passed
            // on.
            if (step.ProductCode is null || !ProductCodeRegex().IsMatch(step.ProductCode)
                || !step.Arguments.Contains(step.ProductCode, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("msiexec 卸载步骤缺少与命令一致的 ProductCode。");
            return new CommandExecutionRequest(step.ExecutablePath, ["/x", step.ProductCode, "/qn", "/norestart", "/L*v", logPath], CommandTimeout);
        }

        // sldIM.exe without a support file falls through to the rejection below.
        if (string.Equals(fileName, "sldIM.exe", StringComparison.OrdinalIgnoreCase) && step.SupportFilePath is not null)
        {
            return new CommandExecutionRequest(step.ExecutablePath, ["/remove", step.SupportFilePath], CommandTimeout);
        }

        throw new InvalidOperationException("只允许执行系统 msiexec.exe 和官方 sldIM.exe 卸载命令。");
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    [GeneratedRegex(@"^\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}$", RegexOptions.CultureInvariant)]
    private static partial Regex ProductCodeRegex();
}
