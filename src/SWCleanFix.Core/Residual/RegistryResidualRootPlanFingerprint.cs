/*
 * Produces a SHA-256 fingerprint of a registry root plan as a hex string, so plans with the same
 * content always give the same value. Reasons, roots and candidate ids are sorted, and enums are
 * written as names, so the order of items in the plan does not change the result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SWCleanFix.Core.Residual;

public static class RegistryResidualRootPlanFingerprint
{
    public static string Compute(RegistryResidualRootPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var basis = new
        {
            plan.TargetVersion,
            Status = plan.Status.ToString(),
            Reasons = plan.BlockingReasons.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            Roots = plan.Roots.OrderBy(item => item.RegistryPath, StringComparer.OrdinalIgnoreCase).Select(item => new
            {
                Hive = item.Hive.ToString(),
                View = item.View.ToString(),
                item.KeyPath,
                item.RuleId,
                Disposition = item.Disposition.ToString(),
                item.IsSensitive,
                item.CandidateCount,
                CandidateIds = item.CandidateIds.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
                item.Reason
            }).ToArray()
        };
        // The property order of the anonymous object fixes the order of fields in the JSON.
        // Adding, renaming or reordering fields changes every fingerprint.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(basis));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
