/*
 * Decides whether an uninstall command's executable may be trusted, starting with a check that the
 * path is absolute. A file named msiexec.exe passes only if it resolves to the copy in the Windows
 * system directory, and then its signature must be from "Microsoft". A file named sldIM.exe must
 * first resolve an installation manifest through the same resolver the execution gate uses, and
 * then its signature is checked. Any other file name is rejected. All signature checks go through
 * one delegate, which defaults to Authenticode verification.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Uninstall;

namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>只信任系统目录中由 Microsoft 签名的 msiexec.exe 和由 Dassault Systemes 签名的官方 sldIM.exe。</summary>
public sealed class UninstallCommandTrustVerifier : IUninstallCommandTrustVerifier
{
    /// <summary>
    /// Takes the file path and the required signer name, and returns the final trust result,
    /// including its status and evidence.
    /// </summary>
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
        // A relative name such as "msiexec.exe", or a drive-relative path such as "C:msiexec.exe",
        // is not fully qualified, so neither is resolved against the current directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return Rejected("卸载程序不是明确的绝对路径。");

        var fileName = Path.GetFileName(path);
        if (string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            var systemMsiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            // Both sides are normalized first, so a path such as
            // "C:\Windows\System32\..\System32\MSIEXEC.EXE" still matches the system copy.
            return string.Equals(Path.GetFullPath(path), Path.GetFullPath(systemMsiexec), StringComparison.OrdinalIgnoreCase)
                ? _verifySignature(path, "Microsoft")
                : Rejected("只信任系统目录中的 msiexec.exe：" + path);
        }

        if (!string.Equals(fileName, "sldIM.exe", StringComparison.OrdinalIgnoreCase))
            return Rejected("只信任系统 msiexec.exe 和 Dassault Systemes 签名的官方 sldIM.exe：" + path);

        // 与卸载执行门禁使用同一校验，计划不会接受执行时必然拒绝的 sldIM 命令。
        var xmlPath = UninstallExecutionGate.ResolveInstallationManagerManifest(Path.GetFullPath(path), command.Arguments, out var reason);
        // The second flag is true only when a manifest was resolved. The evidence line records
        // either the manifest path or, when none was found, the raw arguments.
        var check = new OfficialInstallationManagerCommandCheck(true, xmlPath is not null, product.DetectedSolidWorksVersion, xmlPath, reason,
            [xmlPath is null ? "参数：" + command.Arguments : "安装清单：" + xmlPath]);
        if (!check.IsValid)
            return Rejected(check.Reason);
        var signature = _verifySignature(path, "Dassault Systemes");
        // The `with` copy keeps the signature verdict and appends the manifest evidence after the
        // signature evidence.
        return signature with { Evidence = [.. signature.Evidence, .. check.Evidence] };
    }

    private static UninstallCommandTrustResult Rejected(string reason) =>
        new(UninstallCommandValidationStatus.Rejected, reason, []);
}
