/*
 * Deletes local diagnostic output: the application log plus files under the crash directory and
 * each report root. Clear first gathers candidate paths into a case-insensitive set, so a file
 * reachable from two roots is deleted once. It then deletes each file, counting I/O or access
 * failures without stopping. A path is only accepted when its file or folder name matches a fixed
 * expected name, so a misconfigured option adds nothing.
 */
namespace SWCleanFix.Reporting.Diagnostics;

/// <summary>
/// 只清理日志和报告。必须通过统一诊断文件枚举器，避免 OneDrive/UNC/junction 递归删除。
/// </summary>
public sealed class DiagnosticCleanupService(DiagnosticStorageOptions options)
{
    public DiagnosticCleanupResult Clear()
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddFile(options.LogFilePath, targets);
        AddFiles(options.CrashDirectory, targets);
        foreach (string root in options.ReportRoots)
        {
            AddFiles(root, targets);
        }

        int deleted = 0;
        int failed = 0;
        foreach (string file in targets)
        {
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch (Exception exception) when (exception
                is IOException or UnauthorizedAccessException)
            {
                failed++;
            }
        }
        return new DiagnosticCleanupResult(
            deleted,
            failed,
            $"已清理 {deleted} 个本地日志/报告文件，失败 {failed} 个；" +
            "备份、隔离区、修复任务、更新配置和用户文件未触碰。");
    }

    private static void AddFile(string path, ISet<string> targets)
    {
        string full = Path.GetFullPath(path);
        string? parent = Path.GetDirectoryName(full);
        // The log becomes a target only when it is named application.log, sits in a folder named
        // Logs and exists; any other configured path is ignored.
        if (string.Equals(Path.GetFileName(full), "application.log", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileName(parent), "Logs", StringComparison.OrdinalIgnoreCase) &&
            File.Exists(full)) targets.Add(full);
    }

    private static void AddFiles(string root, ISet<string> targets)
    {
        if (!Directory.Exists(root)) return;
        // The trailing separator is trimmed so GetFileName returns the folder name; for example,
        // C:\x\Reports\ yields Reports instead of an empty string.
        string name = Path.GetFileName(Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar));
        if (!string.Equals(name, "Reports", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(name, "Crashes", StringComparison.OrdinalIgnoreCase)) return;
        // The prefix ends with a separator so that a sibling folder such as ReportsOld cannot pass
        // the StartsWith check below.
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        foreach (string file in DiagnosticFileEnumerator.Enumerate(prefix))
        {
            string full = Path.GetFullPath(file);
            // An enumerated file is kept only if its resolved full path still lies under the root
            // prefix.
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) targets.Add(full);
        }
    }
}
