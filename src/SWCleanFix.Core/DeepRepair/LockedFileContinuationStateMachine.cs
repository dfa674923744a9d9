/*
 * Moves a locked-file task through fixed states: Created to WaitingForReboot, or to Failed if the
 * lock was not confirmed, then Resuming, Validating, and finally Completed or Failed. Callers must
 * go MarkWaitingForReboot, EvaluateResume, BeginResume with that decision, BeginValidation, then
 * CompleteValidation. Each step demands the exact prior status through EnsureStatus and throws
 * otherwise. Every status change goes through Transition, which stamps the time and appends a
 * history entry. The counters on the task let the resume gate reject any step that has already
 * run.
 */
using System.Security.Cryptography;
using System.Text;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

public sealed class LockedFileContinuationStateMachine
{
    public void MarkWaitingForReboot(LockedFileContinuationTask task, bool lockConfirmed, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        EnsureStatus(task, LockedFileContinuationStatus.Created);
        // EvaluateResume later requires both counters to equal exactly 1.
        task.PreparationCount++;
        task.LockProbeCount++;
        // If the lock is unconfirmed the task goes straight to Failed, and any later step throws
        // on the status check.
        task.TargetWasLocked = lockConfirmed;
        Transition(task, lockConfirmed ? LockedFileContinuationStatus.WaitingForReboot : LockedFileContinuationStatus.Failed, now,
            lockConfirmed ? "目标锁定已确认，等待 Windows 重启。" : "没有确认目标锁定，任务失败。");
    }

    public LockedFileResumeDecision EvaluateResume(LockedFileContinuationTask task, LockedFileResumeRequest request)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(request);
        // Every check runs without stopping early, so the decision lists all failing reasons at
        // once. The task itself is not changed.
        var blockers = new List<string>();
        if (task.Status != LockedFileContinuationStatus.WaitingForReboot) blockers.Add("任务不处于 WaitingForReboot 状态。");
        if (task.PreparationCount != 1 || task.LockProbeCount != 1 || !task.TargetWasLocked) blockers.Add("重启前锁定步骤的执行次数或结果无效。");
        if (task.ResumeCount != 0 || task.ValidationCount != 0) blockers.Add("续跑或验证步骤已经执行，拒绝重复运行。");
        // Fingerprints are compared after trimming and ignoring case, through FixedEquals.
        if (!FixedEquals(task.PlanFingerprint, request.ExpectedPlanFingerprint)) blockers.Add("计划指纹与准备阶段不一致。");
        if (!FixedEquals(task.ToolFingerprint, request.ExpectedToolFingerprint)) blockers.Add("工具指纹与准备阶段不一致。");
        if (!string.Equals(task.AuthorizedMachineName, request.CurrentMachineName, StringComparison.OrdinalIgnoreCase)) blockers.Add("续跑计算机与准备计算机不一致。");
        if (!request.RebootObserved) blockers.Add("没有确认 Windows 在准备完成后重新启动。");
        if (!request.SandboxValidated) blockers.Add("固定沙箱路径或文件证据校验失败。");
        return new LockedFileResumeDecision(blockers.Count == 0, blockers);
    }

    public void BeginResume(LockedFileContinuationTask task, LockedFileResumeDecision decision, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(decision);
        // Only the status is rechecked here. The resume gate is taken from the decision the caller
        // passes in.
        EnsureStatus(task, LockedFileContinuationStatus.WaitingForReboot);
        if (!decision.Allowed) throw new InvalidOperationException("续跑门禁未通过：" + string.Join("；", decision.Blockers));
        // Once ResumeCount is 1, any later EvaluateResume on this task reports a repeat-run
        // blocker.
        task.ResumeCount++;
        Transition(task, LockedFileContinuationStatus.Resuming, now, "重启和指纹门禁通过，开始固定沙箱续跑。");
    }

    public void BeginValidation(LockedFileContinuationTask task, bool targetMovedToQuarantine, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        EnsureStatus(task, LockedFileContinuationStatus.Resuming);
        // The quarantine result is stored on the task but does not affect the transition.
        task.TargetMovedToQuarantine = targetMovedToQuarantine;
        task.ValidationCount++;
        Transition(task, LockedFileContinuationStatus.Validating, now, "续跑操作完成，开始验证原路径、隔离区和备份证据。");
    }

    public void CompleteValidation(LockedFileContinuationTask task, bool validationSucceeded, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        EnsureStatus(task, LockedFileContinuationStatus.Validating);
        task.ValidationSucceeded = validationSucceeded;
        Transition(task, validationSucceeded ? LockedFileContinuationStatus.Completed : LockedFileContinuationStatus.Failed, now,
            validationSucceeded ? "固定沙箱续跑验证完成。" : "续跑后的文件或哈希验证失败。");
    }

    public void Fail(LockedFileContinuationTask task, string reason, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // Fail is allowed from any non-terminal state, including Created, but a finished task
        // cannot be failed again.
        if (task.Status is LockedFileContinuationStatus.Completed or LockedFileContinuationStatus.Failed)
        {
            throw new InvalidOperationException($"不能把终态 {task.Status} 再次标记为失败。");
        }

        Transition(task, LockedFileContinuationStatus.Failed, now, reason);
    }

    private static void EnsureStatus(LockedFileContinuationTask task, LockedFileContinuationStatus expected)
    {
        if (task.Status != expected) throw new InvalidOperationException($"任务必须处于 {expected}，当前为 {task.Status}。");
    }

    /// <summary>
    /// Transition does no validation, so each caller must check the status first. History is only
    /// ever appended to.
    /// </summary>
    private static void Transition(LockedFileContinuationTask task, LockedFileContinuationStatus next, DateTimeOffset now, string reason)
    {
        var previous = task.Status;
        task.Status = next;
        task.UpdatedAt = now;
        task.History.Add(new LockedFileContinuationTransition(previous, next, now, reason));
    }

    private static bool FixedEquals(string? left, string? right)
    {
        // A blank or null value on either side never matches, so two empty fingerprints compare
        // unequal.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        var leftBytes = Encoding.UTF8.GetBytes(left.Trim().ToUpperInvariant());
        var rightBytes = Encoding.UTF8.GetBytes(right.Trim().ToUpperInvariant());
        // After normalising, " ab12" and "AB12" match. FixedTimeEquals compares the bytes in time
        // that does not depend on where they first differ.
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
