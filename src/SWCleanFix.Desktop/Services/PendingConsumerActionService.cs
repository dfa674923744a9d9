/*
 * Saves one pending "Uninstall" resume record as indented JSON under the local application data
 * folder so it survives a restart, and hands it back once on the next start. SaveUninstallResume
 * replaces any earlier record, while Take reads and deletes the file and returns the record only
 * if it is at most two days old.
 */
using System.IO;
using System.Text.Json;

namespace SWCleanFix.Desktop.Services;

/// <summary>
/// 执行删除系统组件前保存的用户继续操作。
/// 记录不含安装路径等敏感数据，只表达重启后需要继续何种应用动作。
/// </summary>
public sealed class PendingConsumerActionService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWCleanFix", "Experience", "pending-action.json");

    public void SaveUninstallResume(string targetVersion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new PendingConsumerAction("Uninstall", targetVersion, DateTimeOffset.UtcNow), JsonOptions));
        // Writing to a ".tmp" file first and then moving it over the target means a reader never
        // sees a half-written record.
        File.Move(temporaryPath, _path, true);
    }

    public PendingConsumerAction? Take()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        try
        {
            var action = JsonSerializer.Deserialize<PendingConsumerAction>(File.ReadAllText(_path));
            // The record is deleted before the age check, so a stale or null record is still
            // consumed and is never offered again.
            File.Delete(_path);
            // For example, a record created 49 hours ago fails the two-day limit and yields null.
            return action is not null && DateTimeOffset.UtcNow - action.CreatedAt <= TimeSpan.FromDays(2) ? action : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            try { File.Delete(_path); } catch (Exception deleteException) when (deleteException is IOException or UnauthorizedAccessException) { /* 记录损坏且正被其他进程打开时，下一次启动继续跳过。 */ }
            return null;
        }
    }
}

public sealed record PendingConsumerAction(string Action, string TargetVersion, DateTimeOffset CreatedAt);
