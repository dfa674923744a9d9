using System.Text.RegularExpressions;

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

public sealed class DiagnosticBundleManifest
{
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; set; }
    public bool Uploaded { get; set; }
    public string PrivacyStatement { get; set; } = string.Empty;
    public List<string> IncludedCategories { get; set; } = [];
    public List<string> ExcludedCategories { get; set; } = [];
    public List<string> Files { get; set; } = [];
}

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

public sealed partial class SensitiveDataRedactor
{
    private readonly string _userName = Environment.UserName;
    private readonly string _userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string Redact(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value ?? string.Empty;

        var redacted = value;
        if (!string.IsNullOrWhiteSpace(_userProfile))
            redacted = redacted.Replace(_userProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(_userName) && _userName.Length >= 3)
        {
            redacted = Regex.Replace(redacted, Regex.Escape(_userName), "[REDACTED-USER]", RegexOptions.IgnoreCase);
        }

        redacted = SensitiveAssignmentRegex().Replace(redacted, match => $"{match.Groups[1].Value}[REDACTED]");
        redacted = EmailRegex().Replace(redacted, "[REDACTED-EMAIL]");
        redacted = SidRegex().Replace(redacted, "[REDACTED-SID]");
        redacted = UncPathRegex().Replace(redacted, "[REDACTED-UNC-PATH]");
        return redacted;
    }

    [GeneratedRegex(@"(?im)\b(serial(?:number)?|license(?:key)?|password|passwd|pwd|token|authorization|credential|pdm(?:user|login)?)\b(?:\s*[:=]\s*|\s+)([^\r\n;,]+)", RegexOptions.CultureInvariant)]
    private static partial Regex SensitiveAssignmentRegex();

    [GeneratedRegex(@"(?<![\w.%-])[\w.%+-]+@[\w.-]+\.[A-Za-z]{2,}(?![\w.-])", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"S-1-5-21-(?:\d+-){3}\d+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SidRegex();

    [GeneratedRegex(@"\\\\[^\\\s]+\\[^\r\n\t ]+", RegexOptions.CultureInvariant)]
    private static partial Regex UncPathRegex();
}
