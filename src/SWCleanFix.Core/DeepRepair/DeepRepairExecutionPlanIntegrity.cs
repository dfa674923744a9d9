/*
 * Hashing helpers shared by the plan builder and the execution gate, covering plan fingerprints,
 * operation ids, confirmation phrases and constant-time hash comparison. Hashes are uppercase hex
 * SHA-256 of UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

internal static class DeepRepairExecutionPlanIntegrity
{
    /// <summary>
    /// Serializes an anonymous object that has a fixed version field and sorts items, evidence and
    /// blockers ordinally. The same content in another order therefore hashes the same. Renaming or
    /// reordering these properties changes every fingerprint.
    /// </summary>
    public static string ComputeFingerprint(string targetVersion, string authorizedMachineName, string evidenceFingerprint, string sourcePlanFingerprint, DeepRepairExecutionPlanStatus status, IEnumerable<DeepRepairExecutionPlanItem> items, IEnumerable<string> blockers)
        => Hash(JsonSerializer.Serialize(new
        {
            version = 1,
            targetVersion,
            authorizedMachineName,
            evidenceFingerprint,
            sourcePlanFingerprint,
            status,
            items = items.OrderBy(item => item.OperationId, StringComparer.Ordinal).Select(item => new
            {
                item.OperationId,
                item.CandidateId,
                item.RuleId,
                item.DisplayName,
                item.TargetVersion,
                item.ProductCode,
                item.InstallContext,
                item.Action,
                item.RiskLevel,
                evidence = item.Evidence.OrderBy(value => value, StringComparer.Ordinal)
            }),
            blockers = blockers.OrderBy(value => value, StringComparer.Ordinal)
        }));

    public static string ComputeFingerprint(DeepRepairExecutionPlan plan) => ComputeFingerprint(plan.TargetVersion, plan.AuthorizedMachineName, plan.EvidenceFingerprint, plan.SourcePlanFingerprint, plan.Status, plan.Items, plan.Blockers);

    /// <summary>
    /// Keeps the first 16 hex characters of the hash of candidate id, rule, product code and action
    /// joined with "|". The same candidate and action always give the same id.
    /// </summary>
    public static string OperationId(MsiRemediationItem item, DeepRepairExecutionAction action) => "P5-OP-" + Hash(string.Join("|", item.CandidateId, item.RuleId, item.ProductCode, action)).Substring(0, 16);

    /// <summary>
    /// Expects a fingerprint of at least 12 characters; a shorter string would throw.
    /// </summary>
    public static string RequiredConfirmation(string targetVersion, string fingerprint) => "CONFIRM SOLIDWORKS " + targetVersion + " " + fingerprint[..12];

    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Accepts upper- and lower-case hex.
    /// </summary>
    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Comparing decoded bytes makes the check case-insensitive and constant-time. A null or
    /// malformed value on either side returns false, so two missing fingerprints never count as
    /// equal.
    /// </summary>
    public static bool FixedHashEquals(string? left, string? right) => IsSha256(left) && IsSha256(right) && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left!), Convert.FromHexString(right!));
}
