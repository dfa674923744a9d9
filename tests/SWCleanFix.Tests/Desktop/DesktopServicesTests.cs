/*
 * Tests three desktop services against files in a per-test temporary directory. The support matrix
 * loader must accept a complete JSON matrix and reject one whose version or release scenarios do
 * not match. The language preference service must persist the chosen language across instances and
 * resolve localized documents. The pending-action store must hand back a saved uninstall request
 * exactly once.
 */
using System.Text.Json;
using SWCleanFix.Desktop.Services;

namespace SWCleanFix.Tests.Desktop;

public sealed class DesktopServicesTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void SupportMatrixAcceptsAValidMatrixAndRefusesAWrongVersionOrAMissingScenario()
    {
        // A matrix that passes: all seven release scenarios are Passed, and each points to
        // evidence E1, which is listed in Evidence.
        var valid = new SupportMatrixDocument
        {
            SchemaVersion = 1,
            ProductVersion = "1.0.0",
            MatrixStatus = "FrozenRelease",
            PublicReleaseDecision = "Approved",
            Scopes = [new SupportScope { Id = "windows-11-x64", Category = "Windows", NameZh = "Windows 11", NameEn = "Windows 11", Classification = "BasicCompatibility", ScopeRuleId = "SUPPORT-OS-001", EvidenceIds = ["E1"] }],
            Evidence = [new SupportEvidence { Id = "E1", Reference = "validation/E1.md" }],
            ReleaseScenarios = [.. new[] { "Install", "Upgrade", "DowngradeBlocking", "Offline", "SystemProxy", "NetworkOutage", "UpdateRollback" }
                .Select(name => new ReleaseScenario { Name = name, Result = "Passed", EvidenceId = "E1" })]
        };
        var path = Write("valid.json", valid);

        // The matrix declares 1.0.0 and is accepted for application version 1.0.0.0. Version 1.1.0
        // is refused with a version-mismatch message.
        var snapshot = SupportMatrixService.Load(path, new Version(1, 0, 0, 0));

        Assert.True(snapshot.IsValid);
        // 64 uppercase hex digits, the length of a SHA-256 digest written as hex.
        Assert.Matches("^[0-9A-F]{64}$", snapshot.Fingerprint);
        Assert.Contains("版本不匹配", Assert.Throws<InvalidDataException>(() => SupportMatrixService.Load(path, new Version(1, 1, 0))).Message);
        // Removing only the Install scenario makes loading fail with a release-scenario message,
        // so every one of the seven scenarios is required.
        valid.ReleaseScenarios.RemoveAt(0);
        Assert.Contains("发布场景", Assert.Throws<InvalidDataException>(() => SupportMatrixService.Load(Write("missing.json", valid), new Version(1, 0, 0))).Message);
    }

    [Fact]
    public void ProductExperienceSwitchesAndRemembersTheLanguageAndFindsShippedDocuments()
    {
        // The preferences file does not exist yet, so the service starts in its default language,
        // zh-CN.
        var settings = _temp.Combine("Experience", "preferences.json");
        var experience = new ProductExperienceService(settings);
        var changes = 0;
        experience.LanguageChanged += (_, _) => changes++;

        Assert.Equal("zh-CN", experience.LanguageCode);
        Assert.True(File.Exists(experience.ResolveContentPath("USER-GUIDE")));
        experience.SetLanguage("en-US");
        // Setting the same language a second time raises no event, which is why changes ends at 1.
        experience.SetLanguage("en-US");

        Assert.Equal(1, changes);
        Assert.Equal("Start Scan", experience.TranslateStatic("开始扫描"));
        Assert.Equal("English", experience.Text("中文", "English"));
        // A fresh instance reading the same file starts in English, which shows that SetLanguage
        // saved the choice.
        var reloaded = new ProductExperienceService(settings);
        Assert.True(reloaded.IsEnglish);
        Assert.EndsWith(Path.Combine("ProductContent", "PRIVACY.en-US.md"), reloaded.ResolveContentPath("PRIVACY"));
        Assert.True(File.Exists(reloaded.ResolveContentPath("PRIVACY")));
        reloaded.SetLanguage("zh-CN");
        Assert.Equal("开始扫描", reloaded.TranslateStatic("Start Scan"));
    }

    [Fact]
    public void PendingUninstallResumeIsHandedBackOnce()
    {
        var pending = new PendingConsumerActionService();
        // This first Take empties the store, so the assertions below start with no pending action.
        pending.Take();

        pending.SaveUninstallResume("2020");
        var first = pending.Take();
        // The second Take returns null, so a saved action is handed back only once.
        var second = pending.Take();

        Assert.Equal(("Uninstall", "2020"), (first!.Action, first.TargetVersion));
        Assert.Null(second);
    }

    /// <summary>
    /// Serializes with default options and no enum converter. Each call overwrites the named file
    /// and returns its full path.
    /// </summary>
    private string Write(string name, SupportMatrixDocument document)
    {
        var path = _temp.Combine(name);
        File.WriteAllText(path, JsonSerializer.Serialize(document));
        return path;
    }
}
