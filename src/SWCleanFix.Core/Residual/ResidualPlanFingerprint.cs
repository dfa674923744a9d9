/*
 * Produces a deterministic SHA-256 fingerprint of a residual plan snapshot. The plan's version,
 * status, blocking reasons and items are serialized to JSON together with each item's candidate
 * flags. Collections are sorted ordinally and enums are written as names, so equal plans give
 * equal hashes regardless of input order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Residual;

public static class ResidualPlanFingerprint
{
    public static string Compute(ResidualPlanSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Throws if two candidates share an ID case-insensitively. IDs from the factory's Create
        // are already unique in that sense.
        var candidates = snapshot.Candidates.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
        var value = JsonSerializer.Serialize(new
        {
            TargetVersion = snapshot.Plan.TargetVersion.Trim(),
            Status = snapshot.Plan.Status.ToString(),
            BlockingReasons = snapshot.Plan.BlockingReasons.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            Items = snapshot.Plan.Items.OrderBy(item => item.CandidateId, StringComparer.Ordinal).Select(item =>
            {
                // An item without a matching candidate serializes with a null Candidate, which
                // still changes the hash.
                candidates.TryGetValue(item.CandidateId, out var candidate);
                return new
                {
                    item.CandidateId,
                    item.RuleId,
                    item.DisplayName,
                    item.Target,
                    Kind = item.Kind.ToString(),
                    RiskLevel = item.RiskLevel.ToString(),
                    Classification = item.Classification.ToString(),
                    Disposition = item.Disposition.ToString(),
                    item.SelectedByDefault,
                    item.BackupRequired,
                    item.RollbackSupported,
                    item.Reason,
                    Evidence = item.Evidence.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                    Candidate = candidate is null ? null : new
                    {
                        candidate.DetectedVersion,
                        candidate.RuleMatched,
                        candidate.EvidenceComplete,
                        candidate.HasExactTargetVersionEvidence,
                        candidate.IsExclusiveToTargetVersion,
                        candidate.TargetProductPresent,
                        candidate.HasOtherVersionReference,
                        candidate.IsSharedComponent,
                        candidate.IsProtectedData,
                        candidate.IsOtherDassaultSoftware,
                        candidate.IsProtectedRoot,
                        candidate.PathBoundaryValidated,
                        candidate.BackupCapabilityAvailable,
                        candidate.RollbackSupported
                    }
                };
            }).ToArray()
        });
        // The result is 64 uppercase hex characters. Any change to a serialized field, or to the
        // property order of these anonymous types, changes it.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
