/*
 * Data shapes for diagnostic export. One record previews what would be collected: file counts per
 * kind, total source bytes and exclusions. Others report an export's archive and a cleanup's
 * deleted and failed counts. Two mutable classes with settable properties hold a bundle manifest
 * and a crash record.
 */
namespace SWCleanFix.Reporting.Diagnostics;

public sealed record DiagnosticScopePreview(
    int LogFileCount,
    int ReportFileCount,
    int CrashFileCount,
    long SourceBytes,
    string Summary,
    IReadOnlyList<string> Exclusions);

public sealed record DiagnosticExportResult(
    string ArchivePath,
    int FileCount,
    long ArchiveBytes,
    string Message);

public sealed record DiagnosticCleanupResult(
    int DeletedFiles,
    int FailedFiles,
    string Message);

/// <summary>
/// Lists the included and excluded categories and the file names in a bundle, along with whether it
/// was uploaded.
/// </summary>
public sealed class DiagnosticBundleManifest
{
    /// <summary>
    /// The format number starts at 1 unless a reader assigns another value.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; set; }
    public bool Uploaded { get; set; }
    public string PrivacyStatement { get; set; } = string.Empty;
    public List<string> IncludedCategories { get; set; } = [];
    public List<string> ExcludedCategories { get; set; } = [];
    public List<string> Files { get; set; } = [];
}

/// <summary>
/// Holds one captured exception as strings, including the inner exception. Each text field defaults
/// to empty rather than null.
/// </summary>
public sealed class CrashDiagnosticRecord
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset OccurredAt { get; set; }
    public string CrashId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ApplicationVersion { get; set; } = string.Empty;
    public string ExceptionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public string InnerException { get; set; } = string.Empty;
}
