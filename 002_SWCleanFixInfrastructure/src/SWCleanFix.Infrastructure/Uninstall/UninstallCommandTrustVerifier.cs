using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>只信任系统目录中由 Microsoft 签名的 msiexec.exe 和由 Dassault Systemes 签名的官方 sldIM.exe。</summary>
public sealed class UninstallCommandTrustVerifier : IUninstallCommandTrustVerifier
{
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
                ? AuthenticodeTrustVerifier.Verify(path, "Microsoft")
                : Rejected("只信任系统目录中的 msiexec.exe：" + path);
        }

        return string.Equals(fileName, "sldIM.exe", StringComparison.OrdinalIgnoreCase)
            ? AuthenticodeTrustVerifier.Verify(path, "Dassault Systemes")
            : Rejected("只信任系统 msiexec.exe 和 Dassault Systemes 签名的官方 sldIM.exe：" + path);
    }

    private static UninstallCommandTrustResult Rejected(string reason) =>
        new(UninstallCommandValidationStatus.Rejected, reason, []);
}
