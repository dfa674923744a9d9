/*
 * Turns one installed product's uninstall record into a single command candidate and never runs
 * anything itself. Resolve chooses the source, Parse splits a command string into executable and
 * arguments and normalizes it, and the Candidate and Rejected helpers build the result. Msiexec
 * commands are always rewritten to a bare /x with a braced upper-case ProductCode. Other
 * executables are accepted only as absolute paths to existing files, with their arguments kept
 * verbatim.
 */
using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

/// <summary>
/// 从卸载记录解析官方卸载命令：QuietUninstallString 优先，其次 UninstallString，最后是 MSI ProductCode。
/// 相对路径的 msiexec 解析为系统目录中的 msiexec.exe。解析结果仍需外部可信校验。
/// </summary>
public sealed partial class UninstallCommandResolver : IUninstallCommandResolver
{
    public UninstallCommandCandidate Resolve(InstalledProduct product)
    {
        ArgumentNullException.ThrowIfNull(product);
        if (!string.IsNullOrWhiteSpace(product.QuietUninstallString))
        {
            // A non-blank quiet string is final even if Parse rejects it; UninstallString is not
            // tried as a fallback.
            return Parse(UninstallCommandSource.QuietUninstallString, product.QuietUninstallString, product.ProductCode);
        }

        if (!string.IsNullOrWhiteSpace(product.UninstallString))
        {
            return Parse(UninstallCommandSource.UninstallString, product.UninstallString, product.ProductCode);
        }

        // Reached only when both command strings are blank; a generated command needs the
        // installer flag and a parseable GUID.
        var productCode = NormalizeProductCode(product.ProductCode);
        if (product.IsWindowsInstaller && productCode is not null)
        {
            return Candidate(UninstallCommandSource.MsiProductCode, SystemMsiexec, "/x " + productCode, productCode,
                "由 Windows Installer ProductCode 生成系统 msiexec 卸载命令。");
        }

        return new UninstallCommandCandidate
        {
            Source = UninstallCommandSource.None,
            ValidationStatus = UninstallCommandValidationStatus.Missing,
            Reason = "卸载记录没有可用的卸载命令或有效 ProductCode。"
        };
    }

    private static string SystemMsiexec => Path.Combine(Environment.SystemDirectory, "msiexec.exe");

    private static UninstallCommandCandidate Parse(UninstallCommandSource source, string command, string? recordedProductCode)
    {
        var value = Environment.ExpandEnvironmentVariables(command.Trim());
        string executable;
        string arguments;
        if (value.StartsWith('"'))
        {
            var closingQuote = value.IndexOf('"', 1);
            // Catches both a missing closing quote (IndexOf returns -1) and an empty pair of
            // quotes (closing quote at index 1).
            if (closingQuote < 2)
            {
                return Rejected(source, "卸载命令的引号不完整。");
            }

            executable = value[1..closingQuote];
            arguments = value[(closingQuote + 1)..].Trim();
        }
        else
        {
            var match = UnquotedExecutableRegex().Match(value);
            executable = match.Success ? match.Groups["exe"].Value : value;
            arguments = match.Success ? value[match.Length..].Trim() : string.Empty;
        }

        if (string.Equals(Path.GetFileName(executable), "msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the first /x or /i code in the arguments, else the recorded ProductCode, so an
            // install-style /I command is also turned into an uninstall.
            var productCode = NormalizeProductCode(MsiexecProductCodeRegex().Match(arguments).Groups["code"].Value)
                ?? NormalizeProductCode(recordedProductCode);
            // A relative msiexec name such as MsiExec.exe is replaced by the system copy, and the
            // original arguments are dropped in favour of /x and the code.
            return productCode is null
                ? Rejected(source, "msiexec 卸载命令没有可识别的 ProductCode。")
                : Candidate(source, Path.IsPathFullyQualified(executable) ? executable : SystemMsiexec, "/x " + productCode, productCode,
                    "卸载记录指向 Windows Installer 卸载。");
        }

        if (!Path.IsPathFullyQualified(executable))
        {
            return Rejected(source, "卸载程序不是明确的绝对路径。");
        }

        return File.Exists(executable)
            ? Candidate(source, executable, arguments, NormalizeProductCode(recordedProductCode), "卸载记录提供了官方卸载程序路径。")
            : Rejected(source, "卸载程序不存在：" + executable);
    }

    private static UninstallCommandCandidate Candidate(UninstallCommandSource source, string executable, string arguments, string? productCode, string reason) => new()
    {
        Source = source,
        ValidationStatus = UninstallCommandValidationStatus.RequiresExternalTrustVerification,
        ExecutablePath = executable,
        Arguments = arguments,
        ProductCode = productCode,
        Reason = reason
    };

    private static UninstallCommandCandidate Rejected(UninstallCommandSource source, string reason) => new()
    {
        Source = source,
        ValidationStatus = UninstallCommandValidationStatus.Rejected,
        Reason = reason
    };

    /// <summary>
    /// Accepts any format Guid.TryParse reads and returns the braced upper-case form; e.g.
    /// 1a2b3c4d-0000-0000-0000-00000000abcd becomes {1A2B3C4D-0000-0000-0000-00000000ABCD}.
    /// </summary>
    private static string? NormalizeProductCode(string? value) =>
        Guid.TryParse(value, out var code) ? code.ToString("B").ToUpperInvariant() : null;

    [GeneratedRegex(@"^(?<exe>.+?\.exe)(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnquotedExecutableRegex();

    [GeneratedRegex(@"/[xi]\s*(?<code>\{[0-9a-f-]{36}\})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MsiexecProductCodeRegex();
}
