/*
 * Gathers diagnostic text files from a configured log file, a crash directory and one or more
 * report roots, then either previews what was found or packs redacted copies into a ZIP at a
 * caller-chosen path. Collect builds candidates lazily, using EnumerateAllowed and
 * DiagnosticFileEnumerator for directory walks, so Preview and Export each rescan the disk. Export
 * writes every entry and a manifest into a temporary archive beside the destination, and moves it
 * into place only after the archive is closed.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace SWCleanFix.Reporting.Diagnostics;

/// <summary>协作路径由调用者提供，导出文件在写入前统一脱敏。</summary>
public sealed class DiagnosticExportService
{
    /// <summary>
    /// FileInfo.Extension includes the leading dot, so entries here keep it; comparison ignores
    /// case.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".log", ".json", ".html", ".txt", ".csv" };
    private static readonly string[] Exclusions = ["不包含备份、隔离区、修复任务、更新密钥或用户原始文件", "不包含注册表导出、Windows Installer 缓存或文件正文", "不执行上传；ZIP 仅保存到用户选择的位置"];
    /// <summary>
    /// The per-file limit is applied both when collecting and again when exporting; the total limit
    /// counts source lengths, not compressed or redacted sizes.
    /// </summary>
    private const long MaxSourceFileBytes = 10L * 1024L * 1024L;
    private const long MaxTotalSourceBytes = 50L * 1024L * 1024L;
    private const int MaxFiles = 200;
    /// <summary>
    /// Length is captured at collection time and is what the export budget adds up.
    /// </summary>
    private sealed record DiagnosticCandidate(string Category, string SourcePath, string EntryName, long Length);

    private readonly DiagnosticStorageOptions _options;
    private readonly SensitiveDataRedactor _redactor;

    public DiagnosticExportService(DiagnosticStorageOptions options, SensitiveDataRedactor redactor)
    {
        _options = options;
        _redactor = redactor;
    }

    public DiagnosticScopePreview Preview(DiagnosticExportSelection selection, string? additionalReportRoot = null)
    {
        var files = Collect(selection, additionalReportRoot).ToArray();
        // Counts every collected candidate without the MaxFiles cap, so the preview can show more
        // files than an export would include.
        return new DiagnosticScopePreview(files.Count(item => item.Category == "logs"), files.Count(item => item.Category == "reports"), files.Count(item => item.Category == "crashes"), files.Sum(item => item.Length), BuildSummary(selection, files), Exclusions);
    }

    public DiagnosticExportResult Export(string destinationPath, DiagnosticExportSelection selection, string? additionalReportRoot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        // The 200-file cap counts candidates, including ones later skipped for size or read
        // errors.
        var files = Collect(selection, additionalReportRoot).Take(MaxFiles).ToArray();
        if (files.Length == 0) throw new InvalidOperationException("当前选择范围内没有可导出的诊断文件。");
        // GetDirectoryName returns null for a root path such as a bare drive, which is reported as
        // an invalid argument.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath)) ?? throw new ArgumentException("导出路径无效。", nameof(destinationPath)));
        // The temporary file sits in the same directory as the destination, e.g.
        // "out.zip.<guid>.tmp", so the final move is a rename within that directory.
        var temporaryPath = destinationPath + $".{Guid.NewGuid():N}.tmp";
        var exportedEntries = new List<string>();
        long includedBytes = 0;
        try
        {
            using (var zip = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                foreach (var item in files)
                {
                    // A file that would break the budget is skipped, not the loop: with 45 MiB
                    // included, an 8 MiB file is skipped (53 > 50) but a later 4 MiB file still
                    // fits.
                    if (item.Length > MaxSourceFileBytes || includedBytes + item.Length > MaxTotalSourceBytes) continue;
                    string text;
                    // Files that disappeared or are locked are silently left out and do not count
                    // toward the budget.
                    try { text = File.ReadAllText(item.SourcePath); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }
                    // Crash entries use only the file name, so same-named files from different
                    // subfolders collide and get a numbered suffix.
                    var entryName = UniqueEntryName(exportedEntries, item.EntryName);
                    // The writer is disposed at the end of each iteration, closing this entry
                    // before the next CreateEntry, since a ZIP archive in create mode allows one
                    // open entry at a time.
                    using var writer = new StreamWriter(zip.CreateEntry(entryName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                    writer.Write(_redactor.Redact(text));
                    exportedEntries.Add(entryName);
                    includedBytes += item.Length;
                }
                var manifest = new DiagnosticBundleManifest
                {
                    CreatedAt = DateTimeOffset.Now,
                    IncludedCategories = (selection is not null && selection.IncludeLogs && selection.IncludeReports && selection.IncludeCrashReports) ? ["logs", "reports", "crashes"] : [.. new[] { selection.IncludeLogs ? "logs" : null, selection.IncludeReports ? "reports" : null, selection.IncludeCrashReports ? "crashes" : null }.Where(value => value is not null).Cast<string>()],
                    ExcludedCategories = [.. Exclusions],
                    Uploaded = false,
                    PrivacyStatement = "该包由用户主动导出，已执行敏感信息脱敏；SWCleanFix 未上传此文件。",
                    Files = [.. exportedEntries],
                };
                // The manifest is written last so its file list reflects only entries actually
                // written; its writer is disposed before the archive.
                using var manifestWriter = new StreamWriter(zip.CreateEntry("manifest.json", CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                manifestWriter.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            }
            // Overwrites any existing file at the destination.
            File.Move(temporaryPath, destinationPath, true);
            return new DiagnosticExportResult(destinationPath, exportedEntries.Count, new FileInfo(destinationPath).Length, $"已在本机导出 {exportedEntries.Count} 个脱敏文件；未执行上传。");
        }
        finally
        {
            // After a successful move the temporary file no longer exists; this only removes a
            // partial archive left by a failure.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private IEnumerable<DiagnosticCandidate> Collect(DiagnosticExportSelection selection, string? additionalReportRoot)
    {
        // The log is always stored under a fixed entry name, whatever its file name on disk.
        if (selection.IncludeLogs && IsAllowedFile(_options.LogFilePath)) yield return Candidate("logs", _options.LogFilePath, "logs/application.log");
        if (selection.IncludeCrashReports) foreach (var file in EnumerateAllowed(_options.CrashDirectory)) yield return Candidate("crashes", file, "crashes/" + Path.GetFileName(file));
        if (!selection.IncludeReports) yield break;
        IEnumerable<string> extraRoots = string.IsNullOrWhiteSpace(additionalReportRoot) ? Array.Empty<string>() : [additionalReportRoot];
        // Roots are normalized to full paths and deduplicated ignoring case, so an extra root
        // equal to a configured one is scanned once.
        var roots = _options.ReportRoots.Concat(extraRoots).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        for (var index = 0; index < roots.Length; index++)
        {
            var root = roots[index];
            foreach (var file in EnumerateAllowed(root))
            {
                var relativePath = Path.GetRelativePath(root, file).Replace('\\', '/');
                // The root index keeps equal relative paths apart, e.g. "a/b.json" in the second
                // root becomes "reports/root-2/a/b.json".
                yield return Candidate("reports", file, $"reports/root-{index + 1}/{relativePath}");
            }
        }
    }

    private static IEnumerable<string> EnumerateAllowed(string root)
    {
        if (!Directory.Exists(root)) yield break;
        // Newest files come first, so under the file and size caps the most recently written ones
        // are kept.
        foreach (var file in DiagnosticFileEnumerator.Enumerate(root).OrderByDescending(File.GetLastWriteTimeUtc))
        {
            if (IsAllowedFile(file)) yield return file;
        }
    }

    private static bool IsAllowedFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length <= MaxSourceFileBytes && AllowedExtensions.Contains(info.Extension);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Reads the length again at collection time; this value, not a later one, drives the export
    /// budget.
    /// </summary>
    private static DiagnosticCandidate Candidate(string category, string path, string entry) => new(category, path, entry, new FileInfo(path).Length);
    private static string UniqueEntryName(IReadOnlyCollection<string> existing, string requested)
    {
        // Example: if "crashes/a.log" exists, "crashes/a-2.log" is tried, then "crashes/a-3.log",
        // until one is free.
        if (!existing.Contains(requested, StringComparer.OrdinalIgnoreCase)) return requested;
        var extension = Path.GetExtension(requested);
        // With no extension, the whole name is the base and the suffix is appended at the end.
        var baseName = requested[..^extension.Length];
        for (var suffix = 2; ; suffix++)
        {
            var candidate = baseName + "-" + suffix + extension;
            if (!existing.Contains(candidate, StringComparer.OrdinalIgnoreCase)) return candidate;
        }
    }
    private static string BuildSummary(DiagnosticExportSelection selection, IReadOnlyCollection<DiagnosticCandidate> files) => $"待导出范围：运行日志 {(selection.IncludeLogs ? "已选择" : "未选择")}，扫描/修复报告 {(selection.IncludeReports ? "已选择" : "未选择")}，崩溃记录 {(selection.IncludeCrashReports ? "已选择" : "未选择")}；找到 {files.Count} 个文本文件。导出前会替换用户目录、用户名、邮箱、SID、网络路径和凭据字段。";
}

internal static class DiagnosticFileEnumerator
{
    /// <summary>
    /// Walks the tree depth-first with an explicit stack and does not follow reparse points such as
    /// junctions or symbolic links; a reparse-point root yields nothing.
    /// </summary>
    public static IReadOnlyList<string> Enumerate(string root)
    {
        var files = new List<string>();
        if (!Directory.Exists(root) || IsReparsePoint(root)) return files;

        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(root));
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            try
            {
                // A directory that fails to list is skipped, but files already gathered from other
                // directories are kept.
                files.AddRange(Directory.GetFiles(current, "*", SearchOption.TopDirectoryOnly));
                foreach (var directory in Directory.GetDirectories(current, "*", SearchOption.TopDirectoryOnly))
                {
                    if (!IsReparsePoint(directory)) pending.Push(directory);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }

        return files;
    }

    private static bool IsReparsePoint(string path)
    {
        // An unreadable attribute is treated as a reparse point, so that directory is not entered.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return true; }
    }
}

/// <summary>仅提供已存在、由调用者明确选择/配置的诊断文件来源。</summary>
public sealed record DiagnosticStorageOptions(string LogFilePath, IReadOnlyList<string> ReportRoots, string CrashDirectory);

/// <summary>导出范围必须由用户确认；当前不提供上传能力。</summary>
public sealed record DiagnosticExportSelection(bool IncludeLogs, bool IncludeReports, bool IncludeCrashReports);
