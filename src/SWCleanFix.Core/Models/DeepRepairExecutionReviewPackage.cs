/*
 * Carries the read-only input for review before execution: the creation time, the evidence
 * fingerprint and directory, the remediation request, and the backup locations.
 */
namespace SWCleanFix.Core.Models;

/// <summary>
/// 只读展示的执行复核输入。该对象不包含确认令牌。
/// </summary>
public sealed record DeepRepairExecutionReviewPackage
{
    public DateTimeOffset CreatedAt { get; init; }

    public string EvidenceFingerprint { get; init; } = string.Empty;

    public string SourceEvidenceDirectory { get; init; } = string.Empty;

    public MsiRemediationRequest RemediationRequest { get; init; } = new();

    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive. An init can replace this
    /// dictionary with one that uses another comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> BackupLocations { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
