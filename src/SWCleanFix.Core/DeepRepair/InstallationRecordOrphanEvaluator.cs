/*
 * Sorts each installation-record candidate into one of four orphan classes, each with a reason,
 * and returns a plan with per-class counts and a SHA-256 fingerprint of the inputs. Evaluate sends
 * every candidate through EvaluateCandidate, which copies the candidate's fields and adds the
 * result of Classify. Classify applies ordered gates: exclusion flags, live-install evidence,
 * identity and evidence completeness, a contradictory local package, and only then the confirmed
 * or likely tests. The fingerprint is computed from the raw candidates, not from the
 * classifications. The plan always carries WriteActionsAllowed = false.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

public sealed class InstallationRecordOrphanEvaluator
{
    public InstallationRecordAssessmentPlan Evaluate(string targetVersion, IReadOnlyList<InstallationRecordCandidate> candidates)
    {
        // Only the list is checked here; a null element throws later inside EvaluateCandidate,
        // while ToArray runs. A null or blank targetVersion is allowed and makes every candidate
        // that gets past the first two gates Uncertain.
        ArgumentNullException.ThrowIfNull(candidates);
        // ToArray classifies each candidate once, so the four counts below reuse the results
        // instead of classifying again.
        var items = candidates.Select(candidate => EvaluateCandidate(targetVersion, candidate)).ToArray();
        return new InstallationRecordAssessmentPlan
        {
            TargetVersion = targetVersion, Fingerprint = Fingerprint(targetVersion, candidates), WriteActionsAllowed = false,
            ConfirmedCount = items.Count(item => item.Classification == OrphanClassification.ConfirmedOrphan),
            LikelyCount = items.Count(item => item.Classification == OrphanClassification.LikelyOrphan),
            UncertainCount = items.Count(item => item.Classification == OrphanClassification.Uncertain),
            NotOrphanCount = items.Count(item => item.Classification == OrphanClassification.NotOrphan), Items = items
        };
    }

    private static InstallationRecordAssessmentItem EvaluateCandidate(string targetVersion, InstallationRecordCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var (classification, reason) = Classify(targetVersion, candidate);
        // The two booleans after classification mark confirmed and likely orphans as separate
        // flags. Evidence is passed through unchanged.
        return new InstallationRecordAssessmentItem(candidate.Id, candidate.RuleId, candidate.DisplayName, candidate.ProductCode, candidate.DetectedVersion, candidate.InstallContext, candidate.InstallState,
            candidate.LocalPackagePresent, candidate.UninstallEntryPresent, candidate.UninstallCommandTargetPresent, candidate.CoreFilesPresent, candidate.ProductServicePresent, candidate.ProductProcessPresent,
            candidate.HasOtherVersionReference, classification, classification == OrphanClassification.ConfirmedOrphan, classification == OrphanClassification.LikelyOrphan, reason, candidate.Evidence);
    }

    private static (OrphanClassification Classification, string Reason) Classify(string targetVersion, InstallationRecordCandidate candidate)
    {
        // The exclusions come first, so a protected or shared record is NotOrphan even when every
        // other piece of evidence says it is gone.
        if (candidate.IsProtected || candidate.IsSharedComponent || candidate.HasOtherVersionReference || candidate.IsOtherDassaultSoftware)
        {
            return (OrphanClassification.NotOrphan, "记录属于受保护、共享、其他版本或其他 Dassault 范围，必须保留。");
        }

        // These are tri-state values where null means unknown. UninstallEntryPresent is left out
        // and is only needed later, to be known.
        bool?[] signals = [candidate.LocalPackagePresent, candidate.UninstallCommandTargetPresent, candidate.CoreFilesPresent, candidate.ProductServicePresent, candidate.ProductProcessPresent];
        // LocalPackagePresent is not tested here. A present package with a non-installed state is
        // handled separately below as a contradiction.
        if (candidate.InstallState is ProductState.Advertised or ProductState.Installed || candidate.UninstallCommandTargetPresent == true || candidate.CoreFilesPresent == true || candidate.ProductServicePresent == true || candidate.ProductProcessPresent == true)
        {
            return (OrphanClassification.NotOrphan, "仍存在有效安装状态、官方卸载目标、核心文件、服务或进程证据，不得判为孤立记录。");
        }

        // Any missing identity, context, rule or evidence gives Uncertain. The version must match
        // exactly, ignoring case, so "2024 SP1" against target "2024" fails.
        if (string.IsNullOrWhiteSpace(targetVersion) || !candidate.RuleMatched || string.IsNullOrWhiteSpace(candidate.RuleId) || !candidate.EvidenceComplete || candidate.Evidence.Count == 0 || !candidate.ProductCodeValid || string.IsNullOrWhiteSpace(candidate.ProductCode) || candidate.InstallContext == ProductInstallContext.Unknown || candidate.InstallState == ProductState.Unknown || !candidate.HasExactTargetVersionEvidence || !string.Equals(candidate.DetectedVersion, targetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return (OrphanClassification.Uncertain, "ProductCode、安装上下文、安装状态、RuleId、版本归属或证据完整性不足，禁止处理。");
        }

        // This is reached only when the state is neither Installed nor Advertised, so a surviving
        // MSI local package conflicts with that state.
        if (candidate.LocalPackagePresent == true)
        {
            return (OrphanClassification.Uncertain, "MSI LocalPackage 仍存在但安装状态未显示有效安装，证据矛盾，禁止自动处理。");
        }

        // Every one of the five signals must be explicitly false, since null fails.
        // UninstallEntryPresent must be known, either true or false.
        if (candidate.InstallState == ProductState.Absent && signals.All(value => value == false) && candidate.UninstallEntryPresent.HasValue)
        {
            return (OrphanClassification.ConfirmedOrphan, "MSI 身份和上下文明确，状态为 Absent，LocalPackage、卸载目标、核心文件、服务和进程均确认不存在。");
        }

        int negativeCount = signals.Count(value => value == false);
        // Example: state Broken with signals [false,false,false,null,null] gives negativeCount 3,
        // so LikelyOrphan. [false,false,null,null,null] gives 2 and falls through to Uncertain.
        // Absent with all five false but UninstallEntryPresent null also lands here, as Likely.
        if ((candidate.InstallState is ProductState.Absent or ProductState.PartiallyConfigured or ProductState.Broken) && signals.All(value => value != true) && negativeCount >= 3)
        {
            return (OrphanClassification.LikelyOrphan, "多项运行证据已确认不存在，但仍有未知项或 MSI 状态异常，必须人工确认。");
        }

        return (OrphanClassification.Uncertain, "缺少足够且一致的多源证据，禁止处理该安装记录。");
    }

    /// <summary>
    /// Sorting by Id with ordinal comparison makes the hash independent of input order. DisplayName
    /// and Evidence are not hashed, so changing only those keeps the fingerprint. The result is 64
    /// uppercase hex characters.
    /// </summary>
    private static string Fingerprint(string targetVersion, IReadOnlyList<InstallationRecordCandidate> candidates)
    {
        var payload = new
        {
            targetVersion,
            items = candidates.OrderBy(item => item.Id, StringComparer.Ordinal).Select(item => new
            {
                item.Id, item.RuleId, item.ProductCode, item.ProductCodeValid, item.DetectedVersion, item.HasExactTargetVersionEvidence, item.InstallContext, item.InstallState,
                item.LocalPackagePresent, item.UninstallEntryPresent, item.UninstallCommandTargetPresent, item.CoreFilesPresent, item.ProductServicePresent, item.ProductProcessPresent,
                item.RuleMatched, item.EvidenceComplete, item.IsProtected, item.IsSharedComponent, item.HasOtherVersionReference, item.IsOtherDassaultSoftware
            })
        };
        var json = JsonSerializer.Serialize(payload);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }
}
