using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>
/// 通过 Windows 自身的 WinVerifyTrust 校验文件的 Authenticode 签名，不联网检查吊销。
/// 非 Windows 系统上无法校验，结果始终为不可信。
/// </summary>
public static class AuthenticodeTrustVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static UninstallCommandTrustResult Verify(string path, string? requiredPublisher = null)
    {
        if (!OperatingSystem.IsWindows())
            return Untrusted("Authenticode 签名只能在 Windows 上通过系统信任接口校验。", path);
        if (!File.Exists(path))
            return new UninstallCommandTrustResult(UninstallCommandValidationStatus.Missing, "待校验文件不存在：" + path, ["文件：" + path]);

        var status = VerifyEmbeddedSignature(path);
        if (status != 0)
            return Untrusted($"Authenticode 签名无效或缺失（0x{status:X8}）。", path);

        string signer;
        try
        {
#pragma warning disable SYSLIB0057 // 读取 Authenticode 签名者证书只有这一个入口。
            signer = X509Certificate.CreateFromSignedFile(path).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException exception)
        {
            return Untrusted("无法读取签名证书：" + exception.Message, path);
        }

        if (requiredPublisher is not null && !signer.Contains(requiredPublisher, StringComparison.OrdinalIgnoreCase))
            return Untrusted($"签名者不是 {requiredPublisher}：{signer}", path);
        return new UninstallCommandTrustResult(
            UninstallCommandValidationStatus.Valid,
            "Authenticode 签名有效：" + signer,
            ["文件：" + path, "签名者：" + signer]);
    }

    private static UninstallCommandTrustResult Untrusted(string reason, string path) =>
        new(UninstallCommandValidationStatus.Rejected, reason, ["文件：" + path]);

    private static int VerifyEmbeddedSignature(string path)
    {
        var filePath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                RevocationChecks = 0, // WTD_REVOKE_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                FileInfo = fileInfoPointer,
                StateAction = 1, // WTD_STATEACTION_VERIFY
                ProvFlags = 0x1000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPointer);
            Marshal.FreeCoTaskMem(filePath);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
