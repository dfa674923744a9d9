/*
 * Tests how the updater picks a rule folder. It builds signed packages from the shipped rule
 * files, writes a trust store listing one public key under a chosen key id, and asks the resolver
 * to choose between the package and a bundled fallback. A package signed under a listed id with
 * unchanged files is used. A changed file, an unlisted id or an extra file falls back with one
 * safety error, while a missing package falls back with none. It also round-trips update
 * preferences through a JSON file.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SWCleanFix.Updater;

namespace SWCleanFix.Tests.Updater;

public sealed class RuleSourceSelectionTests : IDisposable
{
    private readonly TempDirectory _temp = new();
    /// <summary>
    /// One key signs every package and supplies the public key for every trust store, so trust
    /// differs only by key id. The unknown-key case therefore has a valid signature under an
    /// unlisted id.
    /// </summary>
    private readonly RSA _signingKey = RSA.Create(2048);

    public void Dispose()
    {
        _signingKey.Dispose();
        _temp.Dispose();
    }

    [Fact]
    public void PackageSignedByATrustedKeyIsChosen()
    {
        var root = InstallPackage("test-key");

        var selection = Resolve(root, TrustStore("test-key"));

        Assert.True(selection.UsesExternalPackage);
        Assert.Equal(Path.Combine(root, "Rules"), selection.DirectoryPath);
        Assert.Empty(selection.SafetyErrors);
    }

    [Fact]
    public void TamperedUnknownOrMissingPackageFallsBackToBundledRulesWithTheReason()
    {
        var tampered = InstallPackage("test-key");
        var products = Path.Combine(tampered, "Rules", "products.json");
        // Edits a rule id after the manifest was signed, so this file's hash no longer matches its
        // manifest entry.
        File.WriteAllText(products, File.ReadAllText(products).Replace("SW-PRODUCT-001", "SW-PRODUCT-099"));
        var unknownKey = InstallPackage("other-key");
        var unlisted = InstallPackage("test-key");
        // This file has no manifest entry, and the refusal status is expected to name it.
        File.WriteAllText(Path.Combine(unlisted, "Rules", "extra.json"), "{}");

        var tamperedSelection = Resolve(tampered, TrustStore("test-key"));
        var unknownSelection = Resolve(unknownKey, TrustStore("test-key"));
        var unlistedSelection = Resolve(unlisted, TrustStore("test-key"));
        var missingSelection = Resolve(_temp.Combine("none"), TrustStore("test-key"));

        foreach (var refused in new[] { tamperedSelection, unknownSelection, unlistedSelection })
        {
            Assert.False(refused.UsesExternalPackage);
            Assert.Equal("bundled", Path.GetFileName(refused.DirectoryPath));
            Assert.Single(refused.SafetyErrors);
        }
        Assert.Contains("SHA256", tamperedSelection.Status, StringComparison.Ordinal);
        Assert.Contains("签名", unknownSelection.Status, StringComparison.Ordinal);
        Assert.Contains("extra.json", unlistedSelection.Status, StringComparison.Ordinal);
        Assert.False(missingSelection.UsesExternalPackage);
        Assert.Empty(missingSelection.SafetyErrors);
        Assert.Contains("未安装外部规则包", missingSelection.Status, StringComparison.Ordinal);
    }

    [Fact]
    public void UpdatePreferencesSaveAndLoadBack()
    {
        var store = new UpdatePreferencesStore(_temp.Combine("settings", "preferences.json"));

        // No preferences file exists yet, so Load is expected to report automatic checks as off.
        Assert.False(store.Load().AutomaticUpdateChecksEnabled);
        store.Save(new UpdatePreferences { AutomaticUpdateChecksEnabled = true });

        // A fresh store on the same path shows the value reached disk rather than staying in
        // memory.
        Assert.True(new UpdatePreferencesStore(store.Path).Load().AutomaticUpdateChecksEnabled);
    }

    private RuleDirectorySelection Resolve(string packageRoot, UpdateTrustStore trustStore) =>
        new TrustedRuleDirectoryResolver(
            new RulePackageManager(packageRoot, new Version(1, 0, 0), trustStore),
            _temp.Combine("bundled")).Resolve();

    private UpdateTrustStore TrustStore(string keyId)
    {
        var path = _temp.Combine(keyId + "-trust.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            Keys = new[] { new { KeyId = keyId, PublicKeyPem = _signingKey.ExportSubjectPublicKeyInfoPem() } }
        }));
        return UpdateTrustStore.Load(path);
    }

    private string InstallPackage(string keyId)
    {
        var root = _temp.Combine("package-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "Rules"));
        // The minimum application version equals the 1.0.0 that Resolve passes to
        // RulePackageManager.
        var manifest = new RulePackageManifest { Version = "1.0.1", MinimumApplicationVersion = "1.0.0", KeyId = keyId };
        foreach (var source in Directory.GetFiles(Rules.RuleLibraryTests.ShippedRules))
        {
            var target = Path.Combine(root, "Rules", Path.GetFileName(source));
            File.Copy(source, target);
            manifest.Files.Add(new UpdateFileEntry
            {
                Path = "Rules/" + Path.GetFileName(source),
                Size = new FileInfo(target).Length,
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target)))
            });
        }
        // Signs the bytes that UpdateManifestVerifier.CanonicalRules builds from the manifest, so
        // it has to run after every file entry is added.
        manifest.Signature = Convert.ToBase64String(_signingKey.SignData(
            UpdateManifestVerifier.CanonicalRules(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        File.WriteAllText(Path.Combine(root, RulePackageManager.ManifestFileName), JsonSerializer.Serialize(manifest));
        return root;
    }
}
