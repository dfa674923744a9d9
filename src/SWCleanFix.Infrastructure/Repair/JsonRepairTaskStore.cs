/*
 * Persists one repair task manifest per task as indented JSON under the configured backup root, in
 * a subfolder named after the task id. SaveAsync and LoadAsync both build their path through
 * ManifestPath, which rejects any id that is not a single path segment. ListAsync treats every
 * subfolder name of the backup root as a task id and loads it through LoadAsync. Saves write a
 * sibling ".tmp" file first and then move it over the manifest.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

/// <summary>每个修复任务一份 JSON 清单：BackupRoot/&lt;taskId&gt;/repair-task-manifest.json，先写临时文件再原子替换。</summary>
public sealed class JsonRepairTaskStore : IRepairTaskStore
{
    public const string ManifestFileName = "repair-task-manifest.json";

    /// <summary>
    /// Enums are written and read as their names, and property names match regardless of case on
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly RepairStorageOptions _options;

    public JsonRepairTaskStore(RepairStorageOptions options)
    {
        _options = options;
    }

    public async Task SaveAsync(RepairTaskManifest manifest, CancellationToken cancellationToken)
    {
        var path = ManifestPath(manifest.TaskId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The manifest is written to a temporary file and then moved over the target with
        // overwrite, so a write that fails partway leaves the existing manifest untouched. The
        // UTF-8 encoding is created without a byte-order mark.
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(false), cancellationToken)
            .ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public async Task<RepairTaskManifest?> LoadAsync(string taskId, CancellationToken cancellationToken)
    {
        var path = ManifestPath(taskId);
        // A task with no manifest yields null. A manifest whose JSON is the literal null is
        // treated as corrupt and throws instead.
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<RepairTaskManifest>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"修复任务清单为空：{path}");
    }

    public async Task<IReadOnlyList<RepairTaskManifest>> ListAsync(CancellationToken cancellationToken)
    {
        var manifests = new List<RepairTaskManifest>();
        if (!Directory.Exists(_options.BackupRoot))
        {
            return manifests;
        }

        // Subfolders without a manifest are skipped. A manifest that throws while loading ends the
        // whole listing with that exception.
        foreach (var directory in Directory.EnumerateDirectories(_options.BackupRoot))
        {
            var manifest = await LoadAsync(Path.GetFileName(directory), cancellationToken).ConfigureAwait(false);
            if (manifest is not null) manifests.Add(manifest);
        }

        // Newest task first, by CreatedAt.
        return manifests.OrderByDescending(item => item.CreatedAt).ToArray();
    }

    private string ManifestPath(string taskId)
    {
        // Path.GetFileName strips any directory part, so an id such as "a\b" becomes "b". It then
        // differs from the input and is rejected, as are empty or whitespace ids.
        if (string.IsNullOrWhiteSpace(taskId) || !string.Equals(Path.GetFileName(taskId), taskId, StringComparison.Ordinal))
        {
            throw new ArgumentException("修复任务编号无效。", nameof(taskId));
        }

        return Path.Combine(_options.BackupRoot, taskId, ManifestFileName);
    }
}
