/*
 * Holds the interface language, always either "zh-CN" or "en-US", read from a JSON settings file
 * in the constructor and written back whenever it changes. SetLanguage normalizes its input, saves
 * it and raises LanguageChanged only on a real change. Text, TranslateStatic and
 * ResolveContentPath then choose strings or Markdown files for the current language.
 */
using System.IO;
using System.Text.Json;

namespace SWCleanFix.Desktop.Services;

public sealed class ProductExperienceService
{
    private readonly string _settingsPath;
    private string _languageCode;

    public ProductExperienceService(string settingsPath)
    {
        _settingsPath = settingsPath;
        _languageCode = LoadLanguage(settingsPath);
    }

    public IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("zh-CN", "简体中文"),
        new("en-US", "English")
    ];

    public event EventHandler? LanguageChanged;

    public string LanguageCode => _languageCode;
    public bool IsEnglish => string.Equals(_languageCode, "en-US", StringComparison.OrdinalIgnoreCase);

    public void SetLanguage(string languageCode)
    {
        // Any code other than "en-US" in any letter case, including null or "fr-FR", becomes
        // "zh-CN".
        var normalized = string.Equals(languageCode, "en-US", StringComparison.OrdinalIgnoreCase) ? "en-US" : "zh-CN";
        // Repeating the current language returns here, so no save happens and LanguageChanged is
        // not raised.
        if (string.Equals(_languageCode, normalized, StringComparison.Ordinal))
        {
            return;
        }
        _languageCode = normalized;
        // SaveLanguage swallows its own file errors, so the event below still fires even when the
        // choice could not be stored.
        SaveLanguage();
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Text(string chinese, string english) => IsEnglish ? english : chinese;
    public string TranslateStatic(string value) => UiTextCatalog.Translate(value, _languageCode);

    public string ResolveContentPath(string contentName)
    {
        var language = IsEnglish ? "en-US" : "zh-CN";
        // For example, contentName "Help" in English resolves to
        // BaseDirectory\ProductContent\Help.en-US.md.
        return Path.Combine(AppContext.BaseDirectory, "ProductContent", $"{contentName}.{language}.md");
    }

    private static string LoadLanguage(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "zh-CN";
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Unlike SetLanguage, this check is case-sensitive: only an exact "en-US" selects
            // English, and a missing "language" property gives Chinese.
            return document.RootElement.TryGetProperty("language", out var value) && value.GetString() == "en-US"
                ? "en-US"
                : "zh-CN";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return "zh-CN";
        }
    }

    private void SaveLanguage()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath) ?? throw new InvalidOperationException("体验设置路径没有父目录。"));
            var temporaryPath = _settingsPath + ".tmp";
            // The file is rewritten with a single "language" property, so any other properties it
            // held are lost.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new { language = _languageCode }));
            File.Move(temporaryPath, _settingsPath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // 界面语言保存失败只影响下次启动记忆，不能中断用户的扫描、执行或恢复路径。
        }
    }
}

public sealed record LanguageOption(string Code, string DisplayName);
