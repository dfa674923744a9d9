/*
 * Produces uppercase hex SHA-256 digests of a whole plan and of a single command, so equal content
 * gives an equal string. The plan digest hashes canonical JSON with enums written as names and
 * every collection sorted ordinally, so list order does not change the result. The command digest
 * hashes four trimmed fields joined by newlines.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

public static class UninstallPlanFingerprint
{
    public static string Compute(UninstallPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Items are sorted by ProductId and then DisplayName, both ordinal and case-sensitive.
        // Sequence numbers, reasons and command fields are all included, so renumbering or a
        // changed reason changes the digest.
        var canonical = JsonSerializer.Serialize(new
        {
            TargetVersion = plan.TargetVersion?.Trim() ?? string.Empty,
            Status = plan.Status.ToString(),
            BlockingReasons = plan.BlockingReasons.OrderBy(value => value, StringComparer.Ordinal).ToArray(),
            Items = plan.Items
                .OrderBy(item => item.ProductId, StringComparer.Ordinal)
                .ThenBy(item => item.DisplayName, StringComparer.Ordinal)
                .Select(item => new
                {
                    item.ProductId,
                    item.DisplayName,
                    item.DisplayVersion,
                    item.DetectedVersion,
                    item.ProductCode,
                    Ownership = item.Ownership.ToString(),
                    Disposition = item.Disposition.ToString(),
                    Role = item.Role.ToString(),
                    item.Sequence,
                    item.Reason,
                    Command = new
                    {
                        Source = item.Command.Source.ToString(),
                        ValidationStatus = item.Command.ValidationStatus.ToString(),
                        item.Command.ExecutablePath,
                        item.Command.Arguments,
                        item.Command.ProductCode,
                        item.Command.Reason,
                        TrustEvidence = item.Command.TrustEvidence.OrderBy(value => value, StringComparer.Ordinal).ToArray()
                    }
                })
                .ToArray()
        });

        // The output is 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    public static string ComputeCommand(UninstallCommandCandidate command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Source is written as its enum name. A null path or product code becomes empty, so null
        // and "" hash alike, and surrounding whitespace is ignored.
        var canonical = string.Join('\n',
            command.Source,
            command.ExecutablePath?.Trim() ?? string.Empty,
            command.Arguments.Trim(),
            command.ProductCode?.Trim() ?? string.Empty);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
}
