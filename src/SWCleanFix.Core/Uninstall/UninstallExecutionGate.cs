/*
 * Decides whether a reviewed uninstall plan may become an executable task, and collects every
 * failed check as a readable blocker instead of stopping at the first one. Prepare checks the plan
 * against the runtime guard, the options, the clock and the user's confirmations. It then
 * snapshots each execution item by resolving the executable to a full path and hashing it, and
 * also hashes the sldIM manifest when there is one. An UninstallExecutionTask is built only when
 * no blocker was collected. The fingerprint and the required confirmation phrase are returned
 * either way, so the caller can show them even when preparation fails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

public sealed class UninstallExecutionGate : IUninstallExecutionGate
{
    /// <summary>
    /// Matches only the whole trimmed argument string: /remove, then whitespace, then one
    /// double-quoted path with no inner quotes. Matching ignores case, so /REMOVE "C:\x\a.xml"
    /// captures C:\x\a.xml, while extra switches or an unquoted path fail.
    /// </summary>
    private static readonly Regex SldImArgumentsRegex = new(
        @"^/remove\s+""(?<xml>[^""]+)""$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private readonly IRepairRuntimeGuard _runtimeGuard;
    private readonly UninstallExecutionOptions _options;
    /// <summary>
    /// Supplies the time for both the plan-age check and the task timestamps, so one substitutable
    /// clock drives both.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public UninstallExecutionGate(
        IRepairRuntimeGuard runtimeGuard,
        UninstallExecutionOptions options,
        TimeProvider timeProvider)
    {
        _runtimeGuard = runtimeGuard;
        _options = options;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Every check runs even after earlier failures, and snapshots are still attempted when
    /// blockers already exist, so file errors can join the list.
    /// </summary>
    public UninstallExecutionPreparationResult Prepare(UninstallExecutionAuthorizationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Plan);

        var plan = request.Plan;
        var planFingerprint = UninstallPlanFingerprint.Compute(plan);
        // A TargetVersion of " 2024 " becomes "2024", and the user must type the fixed prefix
        // followed by 2024 exactly. A blank version gives an empty phrase, but the version check
        // below then always blocks.
        var targetVersion = plan.TargetVersion?.Trim() ?? string.Empty;
        var requiredConfirmation = string.IsNullOrWhiteSpace(targetVersion)
            ? string.Empty
            : $"UNINSTALL SOLIDWORKS {targetVersion}";
        var blockers = new List<string>();

        if (!_options.Enabled)
        {
            blockers.Add("真实卸载执行功能开关未启用。");
        }

        if (!_runtimeGuard.IsAdministrator)
        {
            blockers.Add("必须以管理员身份运行。");
        }

        if (!_runtimeGuard.RulesHealthy)
        {
            blockers.Add("规则库未通过完整性校验。");
        }

        // A zero or negative maximum age is reported as misconfiguration, and the age test is
        // skipped rather than evaluated against it.
        if (_options.MaximumPlanAge <= TimeSpan.Zero)
        {
            blockers.Add("计划有效期配置无效。");
        }
        else
        {
            // Age is now minus CreatedAt. A plan stamped 30 seconds in the future gives −30 s and
            // passes, while 2 minutes ahead gives −2 min and blocks, as does any age above
            // MaximumPlanAge.
            var age = _timeProvider.GetUtcNow() - plan.CreatedAt;
            if (age < TimeSpan.FromMinutes(-1) || age > _options.MaximumPlanAge)
            {
                blockers.Add("计划已经过期或时间戳异常，必须重新扫描并生成计划。");
            }
        }

        if (plan.Status != UninstallPlanStatus.Ready || plan.BlockingReasons.Count > 0)
        {
            blockers.Add("只有无阻塞原因的 Ready 计划可以进入执行准备。");
        }

        // Both sides are trimmed and compared ordinally, so "sp1" against "SP1" blocks.
        if (string.IsNullOrWhiteSpace(targetVersion) ||
            !string.Equals(targetVersion, request.ConfirmedTargetVersion.Trim(), StringComparison.Ordinal))
        {
            blockers.Add("确认的目标版本与计划不一致。");
        }

        // The fingerprint is recomputed here from the plan rather than read from it, then compared
        // with the approved value in constant time, ignoring hex case.
        if (string.IsNullOrWhiteSpace(request.ApprovedPlanFingerprint) ||
            !FixedTimeEquals(planFingerprint, request.ApprovedPlanFingerprint.Trim()))
        {
            blockers.Add("计划指纹与用户审阅的计划不一致，必须重新确认。");
        }

        var executionItems = plan.ExecutionItems;
        if (executionItems.Count == 0)
        {
            blockers.Add("计划没有可执行卸载项。");
        }

        // This is separate from the empty check above, so an empty plan confirmed with a count of
        // 0 is still blocked.
        if (executionItems.Count != request.ConfirmedExecutionItemCount)
        {
            blockers.Add("确认的卸载项数量与计划不一致。");
        }

        // The typed text is not trimmed, so a leading or trailing space blocks.
        if (!string.Equals(request.ConfirmationText, requiredConfirmation, StringComparison.Ordinal))
        {
            blockers.Add($"二次确认文本必须完全等于：{requiredConfirmation}。");
        }

        // Checks plan.Items, not only ExecutionItems.
        if (plan.Items.Any(item => item.Disposition == UninstallPlanDisposition.Blocked))
        {
            blockers.Add("计划仍包含阻止项。");
        }

        // A bare "msiexec.exe" fails here because it is not fully qualified, before
        // CreateStepSnapshot would resolve it against the current directory.
        if (executionItems.Any(item =>
            item.Command.ValidationStatus != UninstallCommandValidationStatus.Valid ||
            item.Command.Source == UninstallCommandSource.None ||
            string.IsNullOrWhiteSpace(item.Command.ExecutablePath) ||
            !Path.IsPathFullyQualified(item.Command.ExecutablePath)))
        {
            blockers.Add("所有执行项都必须具有已验证的绝对路径官方卸载命令。");
        }

        // Product IDs are compared ignoring case, so "ABC" and "abc" count as duplicates.
        if (executionItems.Select(item => item.ProductId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != executionItems.Count)
        {
            blockers.Add("执行计划包含重复产品 ID。");
        }

        // Duplicates are found by equal command fingerprints, so two items can collide even when
        // their product IDs differ.
        var fingerprints = executionItems
            .Select(item => UninstallPlanFingerprint.ComputeCommand(item.Command))
            .ToArray();
        if (fingerprints.Distinct(StringComparer.Ordinal).Count() != fingerprints.Length)
        {
            blockers.Add("执行计划包含重复卸载命令。");
        }

        var steps = new List<UninstallExecutionStep>();
        // Snapshotting touches the file system. Only the listed exception types become blockers
        // that name the item; any other exception propagates out of Prepare.
        foreach (var item in executionItems)
        {
            try
            {
                steps.Add(CreateStepSnapshot(item));
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or NotSupportedException)
            {
                blockers.Add($"无法固定 {item.DisplayName} 的命令文件证据：{exception.Message}");
            }
        }

        // With any blocker the task is null, but the fingerprint and the required phrase still go
        // back to the caller.
        if (blockers.Count > 0)
        {
            return new UninstallExecutionPreparationResult(
                false,
                planFingerprint,
                requiredConfirmation,
                blockers,
                null);
        }

        // One timestamp fills the created, authorized and updated fields, so they start equal. The
        // machine name records the host that ran this preparation.
        var now = _timeProvider.GetUtcNow();
        var task = new UninstallExecutionTask
        {
            PlanId = plan.PlanId,
            PlanFingerprint = planFingerprint,
            TargetVersion = targetVersion,
            AuthorizedMachineName = Environment.MachineName,
            CreatedAt = now,
            AuthorizedAt = now,
            UpdatedAt = now,
            Steps = steps
        };

        return new UninstallExecutionPreparationResult(
            true,
            planFingerprint,
            requiredConfirmation,
            Array.Empty<string>(),
            task);
    }

    /// <summary>
    /// Resolves the executable to a full path and rejects it if it is missing or a reparse point.
    /// Only msiexec.exe and sldIM.exe are allowed, matched by file name ignoring case. Records a
    /// SHA-256 hash of the executable and, for sldIM.exe, of its manifest.
    /// </summary>
    private static UninstallExecutionStep CreateStepSnapshot(UninstallPlanItem item)
    {
        var executablePath = Path.GetFullPath(item.Command.ExecutablePath);
        if (!File.Exists(executablePath) || IsReparsePoint(executablePath))
        {
            throw new InvalidDataException("卸载程序不存在或属于重解析点。");
        }

        string? supportFilePath = null;
        string? supportFileSha256 = null;
        var fileName = Path.GetFileName(executablePath);
        if (string.Equals(fileName, "sldIM.exe", StringComparison.OrdinalIgnoreCase))
        {
            // A null result becomes an InvalidDataException carrying the reason, which Prepare
            // turns into a blocker.
            supportFilePath = ResolveInstallationManagerManifest(executablePath, item.Command.Arguments, out var reason)
                ?? throw new InvalidDataException(reason);
            supportFileSha256 = HashFile(supportFilePath);
        }
        else if (!string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("首版真实执行仅允许 msiexec.exe 和官方 sldIM.exe。");
        }

        // The stored ExecutablePath is the resolved full path, while CommandFingerprint is
        // computed from the command as it was in the plan.
        return new UninstallExecutionStep
        {
            Sequence = item.Sequence,
            ProductId = item.ProductId,
            DisplayName = item.DisplayName,
            DetectedVersion = item.DetectedVersion,
            CommandSource = item.Command.Source,
            ExecutablePath = executablePath,
            Arguments = item.Command.Arguments,
            ProductCode = item.Command.ProductCode,
            CommandFingerprint = UninstallPlanFingerprint.ComputeCommand(item.Command),
            ExecutableSha256 = HashFile(executablePath),
            SupportFilePath = supportFilePath,
            SupportFileSha256 = supportFileSha256
        };
    }

    /// <summary>
    /// 官方 sldIM 命令只接受 /remove "&lt;sldIM 目录&gt;\sldIM_installed.xml"，且清单存在、不是重解析点。
    /// 返回清单的完整路径；不符合时返回 null，并在 reason 中说明原因。
    /// </summary>
    public static string? ResolveInstallationManagerManifest(string executablePath, string arguments, out string reason)
    {
        // Arguments are trimmed first because the pattern anchors at both ends.
        var match = SldImArgumentsRegex.Match(arguments.Trim());
        if (!match.Success)
        {
            reason = "sldIM 命令参数不符合固定 /remove XML 格式。";
            return null;
        }

        // Environment variables are expanded before the path is normalised. The result must equal
        // the manifest beside the executable, ignoring case: for C:\Tools\sldIM\sldIM.exe that is
        // C:\Tools\sldIM\sldIM_installed.xml.
        var xmlPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(match.Groups["xml"].Value));
        var expectedXmlPath = Path.Combine(Path.GetDirectoryName(executablePath)!, "sldIM_installed.xml");
        if (!string.Equals(xmlPath, expectedXmlPath, StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(xmlPath) ||
            IsReparsePoint(xmlPath))
        {
            reason = "sldIM 安装清单不存在、位置不一致或属于重解析点。";
            return null;
        }

        // On success, reason holds an informational message rather than being left empty.
        reason = "官方安装管理器命令符合固定 /remove XML 格式。";
        return xmlPath;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 uppercase hex characters. FileShare.Read
    /// lets other readers open the file while it is hashed, but not writers.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Throws if the path disappeared after the existence check; FileNotFoundException is an
    /// IOException, so in Prepare it becomes a blocker.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Both strings are upper-cased, so a fingerprint in lower- or uppercase hex matches. The byte
    /// comparison takes the same time wherever the first difference lies.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.ASCII.GetBytes(left.ToUpperInvariant());
        var rightBytes = Encoding.ASCII.GetBytes(right.ToUpperInvariant());
        return leftBytes.Length == rightBytes.Length &&
               CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
