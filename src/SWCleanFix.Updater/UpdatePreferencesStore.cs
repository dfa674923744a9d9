/*
 * Reads and writes update preferences as JSON at a fixed path. Loading falls back to defaults when
 * the file is missing, unreadable or malformed.
 */
using System.IO;
using System.Text.Json;

namespace SWCleanFix.Updater;

public sealed class UpdatePreferencesStore
{
    public UpdatePreferencesStore(string path) => Path = path;

    public string Path { get; }

    public UpdatePreferences Load()
    {
        try
        {
            if (!File.Exists(Path)) return new UpdatePreferences();
            var text = File.ReadAllText(Path);
            // A JSON null deserializes to null, which also yields defaults.
            return JsonSerializer.Deserialize(text, UpdateJsonContext.Default.UpdatePreferences) ?? new UpdatePreferences();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UpdatePreferences();
        }
    }

    public void Save(UpdatePreferences preferences)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)
            ?? throw new InvalidOperationException("更新设置路径没有父目录。"));
        // The text goes to a temporary file first, and moving it over Path replaces the old file
        // only after the full text has been written.
        var tempPath = Path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(preferences, UpdateJsonContext.Default.UpdatePreferences));
        File.Move(tempPath, Path, overwrite: true);
    }
}
