/*
 * Picks the first log file path that can be opened for appending. It tries each non-blank root in
 * order as root/SWCleanFix/Logs/application.log, then the fallback path. If none can be opened, it
 * throws UnauthorizedAccessException. Probing creates missing directories and an empty file as a
 * side effect.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
#endregion

namespace SWCleanFix.Reporting.Logs;

public static class LogPathResolver
{
    public static string Resolve(IEnumerable<string> roots, string fallbackPath)
    {
        ArgumentNullException.ThrowIfNull(roots);
        // A blank fallback throws before any root is tried.
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackPath);
        foreach (var candidate in roots.Where(static root =>
                     !string.IsNullOrWhiteSpace(root)))
        {
            var path = Path.Combine(
                candidate,
                "SWCleanFix",
                "Logs",
                "application.log");
            // The first writable candidate wins, and later roots are never probed.
            if (CanOpenForAppend(path))
            {
                return path;
            }
        }

        if (CanOpenForAppend(fallbackPath))
        {
            return fallbackPath;
        }

        throw new UnauthorizedAccessException("ProgramData、LocalAppData 和应用目录均无法写入日志。");
    }

    private static bool CanOpenForAppend(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name such as "app.log" has an empty directory part and is rejected.
            if (string.IsNullOrWhiteSpace(directory))
            {
                return false;
            }

            Directory.CreateDirectory(directory);
            // OpenOrCreate creates the file if absent, and FileShare.ReadWrite lets the probe
            // succeed while another writer holds it open.
            using var stream = new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.Write,
                FileShare.ReadWrite);
            stream.Seek(0, SeekOrigin.End);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException || exception is UnauthorizedAccessException ||
            exception is ArgumentException || exception is NotSupportedException)
        {
            return false;
        }
    }
}
