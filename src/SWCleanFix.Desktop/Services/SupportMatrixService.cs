/*
 * Loads a JSON support matrix from disk, rejects it unless it passes a chain of structural and
 * consistency checks, and returns it as a snapshot tagged with a SHA-256 hex fingerprint of the
 * raw file bytes. Load reads the bytes once, so the hash covers exactly what was parsed, then
 * calls Validate, which throws InvalidDataException on the first rule that fails; an invalid
 * document therefore never becomes a snapshot from Load. Unavailable builds a separate invalid,
 * blocked snapshot carrying a caller-supplied message.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SWCleanFix.Desktop.Services;

public sealed record SupportMatrixSnapshot(SupportMatrixDocument Document, string Fingerprint, bool IsValid, string Status)
{
    /// <summary>
    /// Marked invalid with a placeholder fingerprint; the document lists one release blocker so it
    /// stays consistent with its Blocked decision.
    /// </summary>
    public static SupportMatrixSnapshot Unavailable(string message) => new(new SupportMatrixDocument { ProductVersion = "Unavailable", MatrixStatus = "Invalid", PublicReleaseDecision = "Blocked", ReleaseBlockers = ["SupportMatrixUnavailable"] }, "—", false, message);
}

public static class SupportMatrixService
{
    /// <summary>
    /// Allowed Classification values, compared with the default case-sensitive ordinal string
    /// comparer.
    /// </summary>
    private static readonly HashSet<string> Classifications = ["FullyTested", "BasicCompatibility", "Experimental", "Unsupported"];
    /// <summary>
    /// Release scenarios must equal this set exactly: none missing and none extra.
    /// </summary>
    private static readonly HashSet<string> RequiredScenarios = ["Install", "Upgrade", "DowngradeBlocking", "Offline", "SystemProxy", "NetworkOutage", "UpdateRollback"];

    public static SupportMatrixSnapshot Load(string path, Version applicationVersion)
    {
        var bytes = File.ReadAllBytes(path);
        // Property names match case-insensitively; a literal JSON null deserializes to null and is
        // turned into an exception.
        var document = JsonSerializer.Deserialize<SupportMatrixDocument>(bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("支持矩阵为空。");
        Validate(document, applicationVersion);
        // Reached only when Validate threw nothing, so IsValid is always true on this path.
        return new SupportMatrixSnapshot(document, Convert.ToHexString(SHA256.HashData(bytes)), true, "支持矩阵已通过结构、版本、证据和场景校验。");
    }

    private static void Validate(SupportMatrixDocument document, Version applicationVersion)
    {
        if (document.SchemaVersion != 1) throw new InvalidDataException("支持矩阵架构版本无效。");
        if (!Version.TryParse(document.ProductVersion, out var productVersion) || productVersion != new Version(applicationVersion.Major, applicationVersion.Minor, applicationVersion.Build)) throw new InvalidDataException("支持矩阵与应用版本不匹配。");
        if (document.MatrixStatus is not ("FrozenReleaseCandidate" or "FrozenRelease") || document.PublicReleaseDecision is not ("Blocked" or "Approved")) throw new InvalidDataException("支持矩阵冻结状态或公开发布决定无效。");
        if (document.Scopes.Count == 0 || document.Scopes.Any(scope => string.IsNullOrWhiteSpace(scope.Id) || string.IsNullOrWhiteSpace(scope.ScopeRuleId) || string.IsNullOrWhiteSpace(scope.NameZh) || string.IsNullOrWhiteSpace(scope.NameEn) || !Classifications.Contains(scope.Classification))) throw new InvalidDataException("支持范围条目无效。");
        // A count drop after Distinct means two scopes share an ID.
        if (document.Scopes.Select(scope => scope.Id).Distinct(StringComparer.Ordinal).Count() != document.Scopes.Count) throw new InvalidDataException("支持范围包含重复 ID。");
        // Every scope except Unsupported must reference at least one evidence entry.
        if (document.Scopes.Any(scope => scope.Classification != "Unsupported" && scope.EvidenceIds.Count == 0)) throw new InvalidDataException("非暂不支持范围必须绑定验证证据。");
        var evidenceIds = document.Evidence.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        // A set smaller than the list means duplicate evidence IDs.
        if (evidenceIds.Count != document.Evidence.Count || document.Evidence.Any(item => string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Reference))) throw new InvalidDataException("支持矩阵证据索引无效。");
        // Scope evidence and scenario evidence must both point at IDs present in the evidence
        // index.
        if (document.Scopes.SelectMany(scope => scope.EvidenceIds).Any(id => !evidenceIds.Contains(id)) || document.ReleaseScenarios.Any(scenario => !evidenceIds.Contains(scenario.EvidenceId))) throw new InvalidDataException("支持矩阵引用了不存在的证据。");
        // A duplicate scenario name makes ToDictionary throw ArgumentException rather than
        // InvalidDataException.
        var scenarios = document.ReleaseScenarios.ToDictionary(item => item.Name, StringComparer.Ordinal);
        if (!RequiredScenarios.SetEquals(scenarios.Keys) || scenarios.Values.Any(item => item.Result != "Passed")) throw new InvalidDataException("发布场景未全部形成通过证据。");
        // The release decision and the blocker list must agree: Blocked needs at least one
        // blocker, and Approved allows none.
        if (document.PublicReleaseDecision == "Blocked" && document.ReleaseBlockers.Count == 0) throw new InvalidDataException("受阻矩阵必须列出发布阻塞项。");
        if (document.PublicReleaseDecision == "Approved" && document.ReleaseBlockers.Count != 0) throw new InvalidDataException("已批准矩阵不得保留发布阻塞项。");
    }
}
