/*
 * Decides whether an uninstall registry record looks broken by checking that the files and folders
 * it points to still exist on disk. Windows Installer records are passed through untouched. For
 * other records, executables are pulled out of the two uninstall command strings, and only fully
 * qualified paths are probed. Missing paths become evidence that marks the record Broken and
 * raises its risk. Any probe that fails for reasons other than "not found" counts as Unknown,
 * which never produces evidence.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Infrastructure.Registry;

internal static class UninstallRecordHealthEvaluator
{
    internal static UninstallRecordHealth Evaluate(
        bool isWindowsInstaller,
        string? uninstallString,
        string? quietUninstallString,
        string? installLocation,
        RiskLevel baselineRisk,
        RecommendedAction baselineAction,
        bool isProtected)
    {
        // Windows Installer records are not probed at all and keep the caller's baseline risk and
        // action.
        if (isWindowsInstaller)
            return new UninstallRecordHealth(ProductState.Installed, baselineRisk, baselineAction, Array.Empty<string>());

        var evidence = new List<string>();
        var validExecutables = new[]
        {
            ("UninstallString", uninstallString),
            ("QuietUninstallString", quietUninstallString)
        }
            .Where(item => !string.IsNullOrWhiteSpace(item.Item2))
            .Select(item => (Field: item.Item1, Executable: ExtractExecutablePath(item.Item2!)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Executable) && Path.IsPathFullyQualified(item.Executable!))
            .Select(item => (item.Field, Path: item.Executable!, State: ProbePath(item.Executable!, false)))
            .ToArray();

        // Missing executables count only when every probed one is Missing. A record with one
        // Missing path and one Unknown or Exists path adds no executable evidence.
        if (validExecutables.Length > 0 &&
            validExecutables.All(item => item.State == PathState.Missing))
        {
            evidence.AddRange(validExecutables.Select(item => $"{item.Field} 可执行文件不存在：{item.Path}"));
        }

        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            // Surrounding spaces and quotes are removed before expansion. A relative or
            // unexpandable location fails IsPathFullyQualified and is ignored.
            var location = Environment.ExpandEnvironmentVariables(installLocation.Trim().Trim('"'));
            if (Path.IsPathFullyQualified(location) &&
                ProbePath(location, true) == PathState.Missing)
            {
                evidence.Add($"InstallLocation 路径不存在：{location}");
            }
        }

        if (evidence.Count == 0)
            return new UninstallRecordHealth(ProductState.Installed, baselineRisk, baselineAction, Array.Empty<string>());

        evidence.Add("检测为损坏卸载记录；仅报告，不执行卸载或修改注册表");
        // For a broken record, the risk is raised to at least High. The action is Preserve only
        // when the caller marked the record protected.
        return new UninstallRecordHealth(
            ProductState.Broken,
            MaxRisk(baselineRisk, RiskLevel.High),
            isProtected ? RecommendedAction.Preserve : RecommendedAction.BackupThenQuarantine,
            evidence);
    }

    private static string? ExtractExecutablePath(string command)
    {
        var value = Environment.ExpandEnvironmentVariables(command.Trim());
        if (value.Length == 0) return null;
        // For example, "C:\Program Files\X\setup.exe" /remove gives C:\Program Files\X\setup.exe.
        // An empty pair of quotes or an unclosed quote gives null.
        if (value[0] == '"')
        {
            var closingQuote = value.IndexOf('"', 1);
            return closingQuote > 1 ? value[1..closingQuote].Trim() : null;
        }

        foreach (var extension in new[] { ".exe", ".com", ".bat", ".cmd" })
        {
            var searchStart = 0;
            while (searchStart < value.Length)
            {
                var index = value.IndexOf(extension, searchStart, StringComparison.OrdinalIgnoreCase);
                if (index < 0) break;
                var endOfCandidate = index + extension.Length;
                if (endOfCandidate == value.Length || char.IsWhiteSpace(value[endOfCandidate]))
                    return value[..endOfCandidate].Trim();
                searchStart = endOfCandidate;
            }
        }

        // Without a known extension, the text before the first space or tab is taken. For example,
        // C:\tool\run arg gives C:\tool\run.
        var separator = value.IndexOfAny([' ', '\t']);
        return separator > 0 ? value[..separator] : value;
    }

    private static PathState ProbePath(string path, bool expectDirectory)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // GetAttributes works for both files and folders, so a folder found where a file is
            // expected, or the reverse, is reported as Missing.
            return attributes.HasFlag(FileAttributes.Directory) == expectDirectory
                ? PathState.Exists
                : PathState.Missing;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return PathState.Missing;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException or ArgumentException or NotSupportedException)
        {
            // Access errors and malformed records must not be reported as definitely absent.
            return PathState.Unknown;
        }
    }

    /// <summary>
    /// This relies on RiskLevel values being declared in ascending order of severity.
    /// </summary>
    private static RiskLevel MaxRisk(RiskLevel first, RiskLevel second) => first >= second ? first : second;

    private enum PathState
    {
        /// <summary>
        /// Unknown is the default value, so an uninitialised state is never read as Missing.
        /// </summary>
        Unknown,
        Exists,
        Missing
    }
}

internal sealed record UninstallRecordHealth(
    ProductState State,
    RiskLevel RiskLevel,
    RecommendedAction RecommendedAction,
    IReadOnlyList<string> Evidence);
