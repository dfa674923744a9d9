using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>只信任系统目录中由 Microsoft 签名的 msiexec.exe 和由 Dassault Systemes 签名的官方 sldIM.exe。</summary>
public sealed class UninstallCommandTrustVerifier : IUninstallCommandTrustVerifier
{
    private static readonly Regex SldImArgumentsRegex = new(
        @"^/remove\s+""(?<xml>[^""]+)""$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly Func<string, string?, UninstallCommandTrustResult> _verifySignature;

    public UninstallCommandTrustVerifier()
        : this(AuthenticodeTrustVerifier.Verify)
    {
    }

    /// <summary>签名判定（文件路径、要求的签名者）；程序使用 Windows Authenticode。</summary>
    public UninstallCommandTrustVerifier(Func<string, string?, UninstallCommandTrustResult> verifySignature)
    {
        _verifySignature = verifySignature;
    }

    public UninstallCommandTrustResult Verify(InstalledProduct product, UninstallCommandCandidate command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var path = command.ExecutablePath;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return Rejected("卸载程序不是明确的绝对路径。");

        var fileName = Path.GetFileName(path);
        if (string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            var systemMsiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(systemMsiexec), StringComparison.OrdinalIgnoreCase)
                ? _verifySignature(path, "Microsoft")
                : Rejected("只信任系统目录中的 msiexec.exe：" + path);
        }

        if (!string.Equals(fileName, "sldIM.exe", StringComparison.OrdinalIgnoreCase))
            return Rejected("只信任系统 msiexec.exe 和 Dassault Systemes 签名的官方 sldIM.exe：" + path);

        var check = CheckInstallationManagerCommand(product, path, command.Arguments);
        if (!check.IsValid)
            return Rejected(check.Reason);
        var signature = _verifySignature(path, "Dassault Systemes");
        return signature with { Evidence = [.. signature.Evidence, .. check.Evidence] };
    }

    /// <summary>与卸载执行门禁相同：只接受 /remove "&lt;sldIM 目录&gt;\sldIM_installed.xml"，且清单存在、不是重解析点。</summary>
    private static OfficialInstallationManagerCommandCheck CheckInstallationManagerCommand(InstalledProduct product, string path, string arguments)
    {
        var match = SldImArgumentsRegex.Match(arguments.Trim());
        if (!match.Success)
            return new(true, false, product.DetectedSolidWorksVersion, null, "sldIM 命令参数不符合固定 /remove XML 格式。", ["参数：" + arguments]);

        var xmlPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(match.Groups["xml"].Value));
        var expectedXmlPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "sldIM_installed.xml");
        var isValid = string.Equals(xmlPath, expectedXmlPath, StringComparison.OrdinalIgnoreCase) &&
                      File.Exists(xmlPath) &&
                      (File.GetAttributes(xmlPath) & FileAttributes.ReparsePoint) == 0;
        return new(
            true,
            isValid,
            product.DetectedSolidWorksVersion,
            xmlPath,
            isValid ? "官方安装管理器命令符合固定 /remove XML 格式。" : "sldIM 安装清单不存在、位置不一致或属于重解析点。",
            ["安装清单：" + xmlPath]);
    }

    private static UninstallCommandTrustResult Rejected(string reason) =>
        new(UninstallCommandValidationStatus.Rejected, reason, []);
}
