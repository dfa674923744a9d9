/*
 * Defines which RepairTaskState changes are allowed, as a fixed table from each state to its
 * permitted next states. The forward path runs Created, Preparing, BackingUp, Executing, then a
 * completed state, with Failed reachable from every state before completion and WaitingForReboot
 * looping back to Executing. Completed, CompletedWithWarnings and Failed may only move to
 * RolledBack, which has no exits. RepairTaskManager calls EnsureTransition before changing a
 * task's state.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Repair;

/// <summary>
/// 修复任务状态机。终点状态不能回退，RolledBack 表示一次明确回滚的结束。
/// </summary>
public static class RepairTaskStateMachine
{
    private static readonly IReadOnlyDictionary<RepairTaskState, HashSet<RepairTaskState>> AllowedTransitions =
        new Dictionary<RepairTaskState, HashSet<RepairTaskState>>
        {
            [RepairTaskState.Created] = [RepairTaskState.Preparing, RepairTaskState.Failed],
            [RepairTaskState.Preparing] = [RepairTaskState.BackingUp, RepairTaskState.Failed],
            [RepairTaskState.BackingUp] = [RepairTaskState.Executing, RepairTaskState.Failed],
            [RepairTaskState.Executing] =
            [
                RepairTaskState.WaitingForReboot,
                RepairTaskState.Completed,
                RepairTaskState.CompletedWithWarnings,
                RepairTaskState.Failed
            ],
            [RepairTaskState.WaitingForReboot] = [RepairTaskState.Executing, RepairTaskState.Failed],
            [RepairTaskState.Completed] = [RepairTaskState.RolledBack],
            [RepairTaskState.CompletedWithWarnings] = [RepairTaskState.RolledBack],
            [RepairTaskState.Failed] = [RepairTaskState.RolledBack],
            [RepairTaskState.RolledBack] = []
        };

    /// <summary>
    /// A state missing from the table returns false, and so does staying in the same state, since
    /// no state's set contains itself.
    /// </summary>
    public static bool CanTransition(RepairTaskState current, RepairTaskState next)
    {
        return AllowedTransitions.TryGetValue(current, out var allowed) && allowed.Contains(next);
    }

    public static void EnsureTransition(RepairTaskState current, RepairTaskState next)
    {
        // A refused transition throws InvalidOperationException naming both states, so callers
        // learn about it before changing anything.
        if (!CanTransition(current, next))
        {
            throw new InvalidOperationException($"不允许修复任务从 {current} 转换到 {next}。 ");
        }
    }
}
