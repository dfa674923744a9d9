/*
 * Holds trusted RSA public keys by key id and checks manifest signatures against them. Load builds
 * the store from a JSON file, and UpdateManifestVerifier calls Verify.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SWCleanFix.Updater;

public sealed class UpdateTrustStore
{
    private readonly IReadOnlyDictionary<string, string> _keys;

    public UpdateTrustStore(IEnumerable<TrustedUpdateKey> keys)
    {
        // Entries with a blank id or key are dropped silently, but duplicate ids, compared
        // case-sensitively, throw.
        var entries = keys.Where(key => !string.IsNullOrWhiteSpace(key.KeyId) &&
                                        !string.IsNullOrWhiteSpace(key.PublicKeyPem)).ToArray();
        if (entries.GroupBy(key => key.KeyId, StringComparer.Ordinal).Any(group => group.Count() != 1))
            throw new InvalidDataException("更新信任文件包含重复 KeyId。");
        _keys = entries.ToDictionary(key => key.KeyId, key => key.PublicKeyPem, StringComparer.Ordinal);
    }

    public int Count => _keys.Count;

    public static UpdateTrustStore Load(string path)
    {
        // A missing file gives an empty store, so every Verify call returns false.
        if (!File.Exists(path)) return new UpdateTrustStore([]);
        var file = JsonSerializer.Deserialize(File.ReadAllText(path), UpdateJsonContext.Default.TrustedUpdateKeyFile);
        if (file is null || file.SchemaVersion != 1)
            throw new InvalidDataException("更新信任文件无效。");
        return new UpdateTrustStore(file.Keys);
    }

    public bool Verify(string keyId, byte[] data, string signatureBase64)
    {
        // Unknown key ids fail before any cryptography runs.
        if (!_keys.TryGetValue(keyId, out var publicKeyPem)) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            var signature = Convert.FromBase64String(signatureBase64);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }
}
