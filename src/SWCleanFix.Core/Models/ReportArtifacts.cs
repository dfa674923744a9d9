/*
 * Immutable record grouping a report's directory with its JSON, HTML and log file paths.
 */
namespace SWCleanFix.Core.Models;

public sealed record ReportArtifacts(
    string DirectoryPath,
    string JsonPath,
    string HtmlPath,
    string LogPath);
