/*
 * Builds the post-execution report for a residual repair plan by checking each result against the
 * plan items. Validate collects errors about the request and each item. The protected inventory
 * snapshots are compared without regard to order, and a mismatch adds one more error. The report
 * status is derived from those errors, the plan status and the outcome counts. Both inventory
 * snapshots are stored in the sorted form used for the comparison.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Residual;

public sealed class ResidualExecutionReportBuilder
{
    public ResidualExecutionReport Build(ResidualExecutionReportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Validate returns a new list. The inventory error is appended to it, and the same list
        // becomes the report's ValidationErrors.
        var validationErrors = Validate(request);
        var protectedUnchanged = InventoriesEqual(request.ProtectedInventoryBefore, request.ProtectedInventoryAfter);
        if (!protectedUnchanged)
        {
            validationErrors.Add("受保护清单前后不一致。");
        }

        var failed = Count(request, ResidualExecutionOutcome.Failed);
        // Precedence: any validation error gives Failed, then a Blocked plan gives Blocked.
        // Otherwise, zero Failed and zero Skipped gives Passed. For example, 3 Succeeded plus 1
        // Protected gives Passed, but adding 1 Skipped gives CompletedWithIssues. Protected and
        // WaitingForReboot outcomes do not prevent Passed.
        var status = validationErrors.Count > 0
            ? ResidualExecutionReportStatus.Failed
            : request.Plan.Status == ResidualPlanStatus.Blocked
                ? ResidualExecutionReportStatus.Blocked
                : failed == 0 && !request.Results.Any(static item => item.Outcome == ResidualExecutionOutcome.Skipped)
                    ? ResidualExecutionReportStatus.Passed
                    : ResidualExecutionReportStatus.CompletedWithIssues;

        return new ResidualExecutionReport
        {
            RunId = request.RunId,
            TargetVersion = request.TargetVersion,
            Status = status,
            CreatedAt = DateTimeOffset.Now,
            RescanCompleted = request.RescanCompleted,
            ProtectedInventoryUnchanged = protectedUnchanged,
            RebootRequired = request.RebootRequired,
            Succeeded = Count(request, ResidualExecutionOutcome.Succeeded),
            Skipped = Count(request, ResidualExecutionOutcome.Skipped),
            Failed = failed,
            Protected = Count(request, ResidualExecutionOutcome.Protected),
            WaitingForReboot = Count(request, ResidualExecutionOutcome.WaitingForReboot),
            ValidationErrors = validationErrors,
            Items = request.Results.ToArray(),
            ProtectedInventoryBefore = Normalize(request.ProtectedInventoryBefore),
            ProtectedInventoryAfter = Normalize(request.ProtectedInventoryAfter)
        };
    }

    private static List<string> Validate(ResidualExecutionReportRequest request)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(request.RunId))
        {
            errors.Add("缺少运行标识。");
        }

        if (string.IsNullOrWhiteSpace(request.TargetVersion))
        {
            errors.Add("缺少目标版本。");
        }

        if (!request.RescanCompleted)
        {
            errors.Add("执行后复扫未完成。");
        }

        // Ids are grouped ignoring case, so "A1" and "a1" are one duplicate, reported once under
        // the first key seen.
        foreach (var duplicate in request.Results
                     .GroupBy(static item => item.CandidateId, StringComparer.OrdinalIgnoreCase)
                     .Where(static group => group.Count() != 1)
                     .Select(static group => group.Key))
        {
            errors.Add($"计划项 {duplicate} 存在重复结果。");
        }

        // Only the first result per id is kept, so each plan item is checked against one result
        // even when duplicates exist.
        var results = request.Results
            .GroupBy(static item => item.CandidateId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var planned in request.Plan.Items)
        {
            if (!results.TryGetValue(planned.CandidateId, out var result))
            {
                errors.Add($"计划项 {planned.CandidateId} 缺少执行结果。");
                // A plan item with no result gets only this error; the remaining per-item checks
                // need a result.
                continue;
            }

            if (!string.Equals(planned.RuleId, result.RuleId, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"计划项 {planned.CandidateId} 的 RuleId 与结果不一致。");
            }

            // A Succeeded result must be selected and carry an operation id. If the plan item
            // needs a backup, it must also carry backup evidence and support rollback.
            if (result.Outcome == ResidualExecutionOutcome.Succeeded)
            {
                if (!result.Selected || string.IsNullOrWhiteSpace(result.OperationId))
                {
                    errors.Add($"成功项 {planned.CandidateId} 缺少选择状态或操作记录。");
                }

                if (planned.BackupRequired && string.IsNullOrWhiteSpace(result.BackupEvidence))
                {
                    errors.Add($"成功项 {planned.CandidateId} 缺少备份证据。");
                }

                if (planned.BackupRequired && !result.RollbackSupported)
                {
                    errors.Add($"成功项 {planned.CandidateId} 不支持回滚。");
                }
            }

            // Read as (Preserve or Blocked) and (outcome is neither Skipped nor Protected). A
            // preserved or blocked item that ends Failed or Succeeded is therefore an error.
            if (planned.Disposition is ResidualPlanDisposition.Preserve
                or ResidualPlanDisposition.Blocked
                && result.Outcome is not ResidualExecutionOutcome.Skipped and not ResidualExecutionOutcome.Protected)
            {
                errors.Add($"保护或阻止项 {planned.CandidateId} 的结果不安全。");
            }
        }

        // Each result whose id matches no plan item, ignoring case, is reported. Repeated
        // unplanned ids are reported once per entry.
        foreach (var extra in request.Results.Where(item => request.Plan.Items.All(plan => !string.Equals(plan.CandidateId, item.CandidateId, StringComparison.OrdinalIgnoreCase))))
        {
            errors.Add($"结果包含计划外项目 {extra.CandidateId}。");
        }

        return errors;
    }

    private static int Count(ResidualExecutionReportRequest request, ResidualExecutionOutcome outcome)
        => request.Results.Count(item => item.Outcome == outcome);

    /// <summary>
    /// Both lists are sorted the same way, then compared element by element using the entry type's
    /// default equality.
    /// </summary>
    private static bool InventoriesEqual(
        IReadOnlyList<ProtectedInventoryEntry> before,
        IReadOnlyList<ProtectedInventoryEntry> after)
        => Normalize(before).AsSpan().SequenceEqual(Normalize(after));

    /// <summary>
    /// Sorts by Category and Identity ignoring case, then by Fingerprint with exact ordinal order.
    /// </summary>
    private static ProtectedInventoryEntry[] Normalize(IEnumerable<ProtectedInventoryEntry> entries)
        => entries
            .OrderBy(static item => item.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item => item.Identity, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item => item.Fingerprint, StringComparer.Ordinal)
            .ToArray();
}
