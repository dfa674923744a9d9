/*
 * Decides whether a file carries a valid Authenticode signature using WinVerifyTrust with no UI,
 * no revocation check and cache-only URL retrieval. The embedded signature is tried first. Only
 * when that reports no signature is the file's SHA-256 hash looked up in the system catalogs and
 * the matching catalog verified instead. A zero status leads to reading the signer subject from
 * the file's certificate or the catalog's first signer, and an optional publisher filter is
 * applied to it. A missing file gives Missing, other failures give Rejected, and Valid lists the
 * file, any catalog path and the signer as evidence.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Uninstall;

/// <summary>
/// 通过 Windows 自身的 WinVerifyTrust 校验文件的 Authenticode 签名，不联网检查吊销。
/// 文件没有内嵌签名时（如 System32 中的 msiexec.exe），改在系统目录文件（CatRoot）中查找其哈希并校验该目录文件的签名。
/// 非 Windows 系统上无法校验，结果始终为不可信。
/// </summary>
public static class AuthenticodeTrustVerifier
{
    /// <summary>
    /// Action identifier passed to every WinVerifyTrust call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int NoSignature = unchecked((int)0x800B0100); // TRUST_E_NOSIGNATURE

    public static UninstallCommandTrustResult Verify(string path, string? requiredPublisher = null)
    {
        if (!OperatingSystem.IsWindows())
            return Untrusted("Authenticode 签名只能在 Windows 上通过系统信任接口校验。", path);
        if (!File.Exists(path))
            return new UninstallCommandTrustResult(UninstallCommandValidationStatus.Missing, "待校验文件不存在：" + path, ["文件：" + path]);

        // Any non-zero status other than no-signature skips the catalog lookup and is rejected as
        // it stands.
        var status = VerifyEmbeddedSignature(path);
        string? catalogPath = null;
        if (status == NoSignature)
            status = VerifyCatalogSignature(path, out catalogPath);
        // For example, when the catalog lookup also reports no signature, the reason shows
        // "(0x800B0100)".
        if (status != 0)
            return Untrusted($"Authenticode 签名无效或缺失（0x{status:X8}）。", path);

        string signer;
        try
        {
#pragma warning disable SYSLIB0057 // 读取 Authenticode 签名者证书只有这一个入口。
            // When a catalog path was set, the file itself has no embedded signature, so the
            // signer is read from the catalog.
            signer = catalogPath is null ? X509Certificate.CreateFromSignedFile(path).Subject : ReadCatalogSigner(catalogPath);
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException exception)
        {
            return Untrusted("无法读取签名证书：" + exception.Message, path);
        }

        // The publisher only has to be a case-insensitive substring of the subject, so "Example"
        // matches "CN=Example Signing, O=Example".
        if (requiredPublisher is not null && !signer.Contains(requiredPublisher, StringComparison.OrdinalIgnoreCase))
            return Untrusted($"签名者不是 {requiredPublisher}：{signer}", path);
        return new UninstallCommandTrustResult(
            UninstallCommandValidationStatus.Valid,
            "Authenticode 签名有效：" + signer,
            catalogPath is null ? ["文件：" + path, "签名者：" + signer] : ["文件：" + path, "系统目录文件：" + catalogPath, "签名者：" + signer]);
    }

    /// <summary>
    /// Every failure reason shares the Rejected status and lists only the file as evidence.
    /// </summary>
    private static UninstallCommandTrustResult Untrusted(string reason, string path) =>
        new(UninstallCommandValidationStatus.Rejected, reason, ["文件：" + path]);

    private static int VerifyEmbeddedSignature(string path)
    {
        // The path is copied to unmanaged UTF-16 memory and the structure to an unmanaged block.
        // The native call reads both by pointer, so they are freed only after VerifyTrust has also
        // closed its state.
        var filePath = Marshal.StringToCoTaskMemUni(path);
        var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath };
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            return VerifyTrust(1, fileInfoPointer); // WTD_CHOICE_FILE
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPointer);
            Marshal.FreeCoTaskMem(filePath);
        }
    }

    /// <summary>在系统目录文件中查找文件的 SHA256 哈希，并以 WTD_CHOICE_CATALOG 校验找到的目录文件。</summary>
    private static int VerifyCatalogSignature(string path, out string? catalogPath)
    {
        catalogPath = null;
        // If no catalog admin context for SHA-256 can be acquired, the method reports no
        // signature, which Verify rejects. This return comes before any allocation, so nothing
        // needs releasing.
        if (!CryptCATAdminAcquireContext2(out var catAdmin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0))
            return NoSignature;

        var catInfo = IntPtr.Zero;
        var filePath = Marshal.StringToCoTaskMemUni(path);
        var catalogFilePath = IntPtr.Zero;
        var memberTag = IntPtr.Zero;
        var hashPointer = IntPtr.Zero;
        var catalogInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustCatalogInfo>());
        try
        {
            using var file = File.OpenHandle(path);
            uint hashSize = 0;
            // The first call passes no buffer and only reports the needed hash size. The second
            // fills a buffer of that size, and a size of zero or a failed second call counts as no
            // signature.
            CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashSize, null, 0);
            var hash = new byte[hashSize];
            if (hashSize == 0 || !CryptCATAdminCalcHashFromFileHandle2(catAdmin, file, ref hashSize, hash, 0))
                return NoSignature;

            var previous = IntPtr.Zero;
            // previous starts at zero, asking for the first catalog that contains this hash. No
            // catalog, or no readable catalog info, means no signature.
            catInfo = CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashSize, 0, ref previous);
            var info = new CatalogInfo { StructSize = (uint)Marshal.SizeOf<CatalogInfo>() };
            if (catInfo == IntPtr.Zero || !CryptCATCatalogInfoFromContext(catInfo, ref info, 0))
                return NoSignature;

            // CatalogFile comes from the fixed 260-character buffer declared in CatalogInfo.
            catalogPath = info.CatalogFile;
            catalogFilePath = Marshal.StringToCoTaskMemUni(catalogPath);
            // The member tag is the hash as hex text. It is handed to WinVerifyTrust together with
            // the catalog path, the member file path, the raw hash and the admin context.
            memberTag = Marshal.StringToCoTaskMemUni(Convert.ToHexString(hash));
            hashPointer = Marshal.AllocHGlobal(hash.Length);
            Marshal.Copy(hash, 0, hashPointer, hash.Length);
            Marshal.StructureToPtr(new WinTrustCatalogInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustCatalogInfo>(),
                CatalogFilePath = catalogFilePath,
                MemberTag = memberTag,
                MemberFilePath = filePath,
                CalculatedFileHash = hashPointer,
                CalculatedFileHashSize = hashSize,
                CatAdmin = catAdmin
            }, catalogInfoPointer, false);
            return VerifyTrust(2, catalogInfoPointer); // WTD_CHOICE_CATALOG
        }
        finally
        {
            // The catalog context is released only if one was found, and before the admin context
            // it came from. The unconditional frees are fine for pointers still at zero, because
            // the Marshal free methods do nothing for a zero pointer.
            if (catInfo != IntPtr.Zero)
                CryptCATAdminReleaseCatalogContext(catAdmin, catInfo, 0);
            CryptCATAdminReleaseContext(catAdmin, 0);
            Marshal.FreeHGlobal(catalogInfoPointer);
            Marshal.FreeHGlobal(hashPointer);
            Marshal.FreeCoTaskMem(memberTag);
            Marshal.FreeCoTaskMem(catalogFilePath);
            Marshal.FreeCoTaskMem(filePath);
        }
    }

    /// <summary>
    /// The catalog is decoded as PKCS #7 signed data. A decoding error and a catalog without
    /// signers both surface as CryptographicException, which Verify turns into Rejected.
    /// </summary>
    private static string ReadCatalogSigner(string catalogPath)
    {
        var catalog = new SignedCms();
        catalog.Decode(File.ReadAllBytes(catalogPath));
        return catalog.SignerInfos.Cast<SignerInfo>().FirstOrDefault()?.Certificate?.Subject
            ?? throw new CryptographicException("系统目录文件没有签名者证书：" + catalogPath);
    }

    /// <summary>
    /// The first call verifies and keeps its state in StateData. The second call uses the same
    /// structure with the close action to release that state. Only the first result is returned,
    /// and zero means trusted.
    /// </summary>
    private static int VerifyTrust(uint unionChoice, IntPtr info)
    {
        var data = new WinTrustData
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = 2, // WTD_UI_NONE
            RevocationChecks = 0, // WTD_REVOKE_NONE
            UnionChoice = unionChoice,
            FileInfo = info,
            StateAction = 1, // WTD_STATEACTION_VERIFY
            ProvFlags = 0x1000 // WTD_CACHE_ONLY_URL_RETRIEVAL
        };
        var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
        data.StateAction = 2; // WTD_STATEACTION_CLOSE
        WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
        return result;
    }

    /// <summary>
    /// Each declaration must match the native function's parameters exactly. CharSet.Unicode on the
    /// acquire call passes the algorithm name as a wide string.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr catAdmin, IntPtr subsystem, string hashAlgorithm, IntPtr strongHashPolicy, uint flags);

    /// <summary>
    /// The nullable byte array allows the size-only call with no buffer. The marshaller keeps the
    /// SafeFileHandle alive for the duration of the call.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr catAdmin, SafeFileHandle file, ref uint hashSize, byte[]? hash, uint flags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr catAdmin, byte[] hash, uint hashSize, uint flags, ref IntPtr previousCatalog);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr catInfo, ref CatalogInfo info, uint flags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr catAdmin, IntPtr catInfo, uint flags);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr catAdmin, uint flags);

    /// <summary>
    /// The sequential layouts mirror the native structures field for field. StructSize is set from
    /// Marshal.SizeOf so the API sees the size it expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CatalogInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string CatalogFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustCatalogInfo
    {
        public uint StructSize;
        public uint CatalogVersion;
        public IntPtr CatalogFilePath;
        public IntPtr MemberTag;
        public IntPtr MemberFilePath;
        /// <summary>
        /// CatalogVersion, MemberFile and CatalogContext are left at zero.
        /// </summary>
        public IntPtr MemberFile;
        public IntPtr CalculatedFileHash;
        public uint CalculatedFileHashSize;
        public IntPtr CatalogContext;
        public IntPtr CatAdmin;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        /// <summary>
        /// FileHandle and KnownSubject stay zero, so the file is identified by FilePath alone.
        /// </summary>
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        /// <summary>
        /// Fields not set in VerifyTrust stay zero.
        /// </summary>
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
