/*
 * Turns a residual-cleanup snapshot into a registry plan with one entry per root key. Build keeps
 * only registry-key candidates and maps each one, through TryParseCandidate, to one of a few fixed
 * root keys for the requested year. It then groups candidates that share a root and marks each
 * root as Quarantine, Preserve or Blocked. Every problem is added to one shared list of blockers
 * instead of being thrown. If that list is not empty at the end, the plan is Blocked and every
 * Quarantine root is demoted to Blocked. IsApprovedExecutionRoot uses the same root table to
 * confirm that a key is exactly a non-sensitive root.
 */
using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Residual;

public sealed partial class RegistryResidualRootPlanBuilder
{
    public RegistryResidualRootPlan Build(ResidualPlanSnapshot snapshot, string targetVersion)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetVersion);

        // The list starts from the snapshot's own blockers with duplicates removed, and each later
        // problem is appended to it.
        var globalBlockers = snapshot.Plan.BlockingReasons.Distinct(StringComparer.Ordinal).ToList();
        if (!YearRegex().IsMatch(targetVersion)) globalBlockers.Add("目标版本必须是四位年份。");

        // ToDictionary throws if two plan items share a candidate id, even when the ids differ
        // only in case.
        var itemByCandidate = snapshot.Plan.Items.ToDictionary(item => item.CandidateId, StringComparer.OrdinalIgnoreCase);
        var candidateRoots = new List<(ResidualCandidate Candidate, ResidualPlanItem Item, RootIdentity Root)>();
        foreach (var candidate in snapshot.Candidates.Where(item => item.Kind == ResidualTargetKind.RegistryKey))
        {
            if (!itemByCandidate.TryGetValue(candidate.Id, out var item))
            {
                globalBlockers.Add($"注册表候选 {candidate.Id} 缺少计划项。");
                continue;
            }
            // A candidate that falls outside every known root is not dropped quietly: it blocks
            // the whole plan.
            if (!TryParseCandidate(candidate.Target, targetVersion, out var root))
            {
                globalBlockers.Add($"注册表候选不属于受支持的目标版本根树：{candidate.Target}");
                continue;
            }
            candidateRoots.Add((candidate, item, root));
        }

        var roots = new List<RegistryResidualRoot>();
        // The comparer lets paths that differ only in case share one root. The sort by hive, view
        // and path keeps the order of roots deterministic.
        foreach (var group in candidateRoots
            .GroupBy(item => item.Root, RootIdentityComparer.Instance)
            .OrderBy(item => item.Key.Hive).ThenBy(item => item.Key.View).ThenBy(item => item.Key.KeyPath, StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToArray();
            // The anchor is the member whose target text equals the root's own "hive|view|path"
            // string. A group made only of subkeys, or of targets written differently, has no
            // anchor.
            var anchor = members.FirstOrDefault(item => string.Equals(item.Candidate.Target, group.Key.Target, StringComparison.OrdinalIgnoreCase));
            // A root is executable only if it is not sensitive, has an anchor, and every member
            // passes every gate, subkeys included. A single failing subkey makes the whole root
            // non-executable.
            var executable = !group.Key.IsSensitive && anchor.Candidate is not null && members.All(item =>
                item.Item.Classification == OrphanClassification.ConfirmedOrphan &&
                item.Candidate.RuleMatched &&
                item.Candidate.EvidenceComplete &&
                item.Candidate.HasExactTargetVersionEvidence &&
                item.Candidate.IsExclusiveToTargetVersion &&
                !item.Candidate.TargetProductPresent &&
                !item.Candidate.HasOtherVersionReference &&
                !item.Candidate.IsSharedComponent &&
                !item.Candidate.IsProtectedData &&
                !item.Candidate.IsOtherDassaultSoftware &&
                !item.Candidate.IsProtectedRoot &&
                item.Candidate.PathBoundaryValidated);
            // A sensitive root is always Preserve. A passing root becomes Quarantine only if no
            // blocker has been recorded yet; blockers added by later groups are handled after the
            // loop.
            var disposition = group.Key.IsSensitive ? ResidualPlanDisposition.Preserve :
                executable && globalBlockers.Count == 0 ? ResidualPlanDisposition.Quarantine : ResidualPlanDisposition.Blocked;
            var reason = group.Key.IsSensitive ? "许可证订阅树属于敏感数据，固定保护并排除在清理之外。" :
                executable ? "目标产品不存在，根键及全部子键归属、版本、规则、边界和备份前置条件完整。" :
                anchor.Candidate is null ? "扫描结果缺少根键自身证据，禁止仅凭子键执行。" : "根树中至少一个候选未通过归属、版本、证据或保护门禁。";
            // A failing non-sensitive root adds a plan-wide blocker, so it also stops every other
            // root from executing.
            if (!group.Key.IsSensitive && !executable) globalBlockers.Add($"注册表根树未通过执行门禁：{group.Key.Target}");
            // If there is no anchor, the rule id comes from the first member. Candidate ids are
            // sorted ordinally so the output is stable.
            roots.Add(new RegistryResidualRoot(group.Key.Hive, group.Key.View, group.Key.KeyPath, anchor.Candidate?.RuleId ?? members[0].Candidate.RuleId, disposition, group.Key.IsSensitive,
                members.Length, members.Select(item => item.Candidate.Id).OrderBy(value => value, StringComparer.Ordinal).ToArray(), reason));
        }

        if (candidateRoots.Count == 0) globalBlockers.Add("没有发现可归并的目标版本注册表候选。");
        // A plan with no Quarantine root and no other blocker, for example one holding only
        // Preserve roots, still ends as Blocked.
        if (roots.All(item => item.Disposition != ResidualPlanDisposition.Quarantine) && globalBlockers.Count == 0) globalBlockers.Add("没有可执行的目标版本注册表根树。");
        globalBlockers = globalBlockers.Distinct(StringComparer.Ordinal).ToList();
        // This recheck is needed because a root marked Quarantine early in the loop may come
        // before blockers that later groups add.
        if (globalBlockers.Count > 0) roots = roots.Select(item => item.Disposition == ResidualPlanDisposition.Quarantine ? item with { Disposition = ResidualPlanDisposition.Blocked } : item).ToList();
        return new RegistryResidualRootPlan(targetVersion, globalBlockers.Count == 0 ? ResidualPlanStatus.Ready : ResidualPlanStatus.Blocked, globalBlockers, roots);
    }

    /// <summary>
    /// Rebuilds a target string from the arguments and parses it. For example, root + "\\Child"
    /// parses, but it fails the final exact-path comparison.
    /// </summary>
    public static bool IsApprovedExecutionRoot(string targetVersion, RegistryHiveTarget hive, RegistryViewTarget view, string keyPath)
        => TryParseCandidate($"{(hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM")}|{view}|{keyPath}", targetVersion, out var root)
            && !root.IsSensitive && string.Equals(root.KeyPath, keyPath.Trim().Trim('\\'), StringComparison.OrdinalIgnoreCase);

    private static bool TryParseCandidate(string target, string targetVersion, out RootIdentity root)
    {
        root = default;
        // The format is hive|view|path. The limit of 3 parts leaves any further '|' inside the
        // path.
        var parts = target.Split('|', 3, StringSplitOptions.TrimEntries);
        if (parts.Length != 3 || !Enum.TryParse<RegistryViewTarget>(parts[1], true, out var view)) return false;
        var hive = parts[0].ToUpperInvariant() switch
        {
            "HKCU" => RegistryHiveTarget.CurrentUser,
            "HKLM" => RegistryHiveTarget.LocalMachine,
            _ => default(RegistryHiveTarget?)
        };
        if (hive is null) return false;
        var path = parts[2].Replace('/', '\\').Trim().Trim('\\');
        var roots = new List<RootIdentity>();
        // Only current-user with the Default view and local-machine with the 32- or 64-bit view
        // have roots. Any other pair matches nothing.
        if (hive == RegistryHiveTarget.CurrentUser && view == RegistryViewTarget.Default)
        {
            roots.Add(new(hive.Value, view, $"Software\\SolidWorks\\IM\\{targetVersion}", false));
            roots.Add(new(hive.Value, view, $"Software\\SolidWorks\\SOLIDWORKS {targetVersion}", false));
            // This subscription tree is the only root flagged as sensitive.
            roots.Add(new(hive.Value, view, $"Software\\SolidWorks\\Licenses\\Subscription\\{targetVersion}", true));
        }
        else if (hive == RegistryHiveTarget.LocalMachine && view is RegistryViewTarget.Registry32 or RegistryViewTarget.Registry64)
        {
            roots.Add(new(hive.Value, view, $"SOFTWARE\\SolidWorks\\SolidWorks {targetVersion}", false));
        }
        foreach (var candidateRoot in roots)
        {
            // Matches the root itself or any key below it. The added backslash means that with
            // version 2024 a sibling key ending in "20245" does not count as under the root ending
            // in "2024".
            if (string.Equals(path, candidateRoot.KeyPath, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(candidateRoot.KeyPath + "\\", StringComparison.OrdinalIgnoreCase))
            {
                root = candidateRoot;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts only the years 2000 through 2099.
    /// </summary>
    [GeneratedRegex("^20\\d{2}$", RegexOptions.CultureInvariant)] private static partial Regex YearRegex();

    private readonly record struct RootIdentity(RegistryHiveTarget Hive, RegistryViewTarget View, string KeyPath, bool IsSensitive)
    { public string Target => $"{(Hive == RegistryHiveTarget.CurrentUser ? "HKCU" : "HKLM")}|{View}|{KeyPath}"; }
    private sealed class RootIdentityComparer : IEqualityComparer<RootIdentity>
    {
        public static RootIdentityComparer Instance { get; } = new();
        public bool Equals(RootIdentity x, RootIdentity y)
            => x.Hive == y.Hive && x.View == y.View && x.IsSensitive == y.IsSensitive && string.Equals(x.KeyPath, y.KeyPath, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Hashes the path with the same case-insensitive comparison that Equals uses, so roots
        /// that compare equal also hash alike.
        /// </summary>
        public int GetHashCode(RootIdentity obj) => HashCode.Combine(obj.Hive, obj.View, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.KeyPath), obj.IsSensitive);
    }
}
