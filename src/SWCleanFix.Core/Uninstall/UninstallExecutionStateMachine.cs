/*
 * Moves an UninstallExecutionTask and its steps through their statuses in plan order, one step at
 * a time. A caller takes the lowest-Sequence pending step from GetNextStep. It then either runs
 * StartStep and later CompleteStep with the exit code and a rescan result, or calls
 * MarkAlreadyAbsent without running anything; FailStep aborts a pending or running step. A
 * cancelled, reboot-required or failed step halts the task, and GetNextStep then returns null. A
 * task paused for reboot continues only through ResumeAfterReboot, which settles the paused step
 * from a rescan instead of making it pending again.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

public sealed class UninstallExecutionStateMachine
{
    private readonly UninstallExitCodePolicy _exitCodePolicy;

    public UninstallExecutionStateMachine(UninstallExitCodePolicy exitCodePolicy)
    {
        _exitCodePolicy = exitCodePolicy;
    }

    /// <summary>
    /// Returns null both for a halted task and when no step is pending. It can still return a
    /// pending step while another is Running, so StartStep's check is what limits execution to one
    /// step at a time.
    /// </summary>
    public UninstallExecutionStep? GetNextStep(UninstallExecutionTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.Status is
            UninstallExecutionTaskStatus.Completed or
            UninstallExecutionTaskStatus.Cancelled or
            UninstallExecutionTaskStatus.Failed or
            UninstallExecutionTaskStatus.WaitingForReboot)
        {
            return null;
        }

        return task.Steps
            .Where(step => step.Status == UninstallExecutionStepStatus.Pending)
            .OrderBy(step => step.Sequence)
            .FirstOrDefault();
    }

    /// <summary>
    /// FindPendingStep enforces sequence order, and the Running check prevents a second concurrent
    /// step. CommandWasStarted is set here; MarkAlreadyAbsent is the path that leaves it false.
    /// </summary>
    public void StartStep(UninstallExecutionTask task, string stepId, DateTimeOffset now)
    {
        var step = FindPendingStep(task, stepId);
        if (task.Steps.Any(item => item.Status == UninstallExecutionStepStatus.Running))
        {
            throw new InvalidOperationException("已有卸载步骤正在运行。");
        }

        step.Status = UninstallExecutionStepStatus.Running;
        step.CommandWasStarted = true;
        step.StartedAt = now;
        task.Status = UninstallExecutionTaskStatus.Running;
        task.UpdatedAt = now;
    }

    public UninstallExitCodeDecision CompleteStep(
        UninstallExecutionTask task,
        string stepId,
        int exitCode,
        bool rescanConfirmedAbsent,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        var step = task.Steps.SingleOrDefault(item => string.Equals(item.StepId, stepId, StringComparison.Ordinal))
                  ?? throw new InvalidOperationException($"找不到卸载步骤 {stepId}。");
        // The step is found by ID without an order check, but it must be Running.
        if (step.Status != UninstallExecutionStepStatus.Running)
        {
            throw new InvalidOperationException("只有正在运行的步骤可以完成。");
        }

        var decision = _exitCodePolicy.Classify(exitCode);
        step.ExitCode = exitCode;
        step.CompletedAt = now;
        step.RescanConfirmedAbsent = rescanConfirmedAbsent;
        // Exit code 0 with rescanConfirmedAbsent false gives Failed. Exit 3010 gives
        // RebootRequired whatever the rescan says, and the rescan flag is recorded either way.
        step.Status = decision.Outcome switch
        {
            UninstallExecutionOutcome.Succeeded => rescanConfirmedAbsent
                ? UninstallExecutionStepStatus.Succeeded
                : UninstallExecutionStepStatus.Failed,
            UninstallExecutionOutcome.Cancelled => UninstallExecutionStepStatus.Cancelled,
            UninstallExecutionOutcome.RebootRequired => UninstallExecutionStepStatus.RebootRequired,
            _ => UninstallExecutionStepStatus.Failed
        };

        // Any non-success step halts the task. A Succeeded step leaves it Running until every step
        // is Succeeded or AlreadyAbsent: with three steps, finishing the second still leaves the
        // task Running while the third is Pending.
        task.Status = step.Status switch
        {
            UninstallExecutionStepStatus.Cancelled => UninstallExecutionTaskStatus.Cancelled,
            UninstallExecutionStepStatus.RebootRequired => UninstallExecutionTaskStatus.WaitingForReboot,
            UninstallExecutionStepStatus.Failed => UninstallExecutionTaskStatus.Failed,
            _ when AllStepsComplete(task) => UninstallExecutionTaskStatus.Completed,
            _ => UninstallExecutionTaskStatus.Running
        };
        // The first arm covers a zero exit code contradicted by the rescan, whose policy message
        // would otherwise report success. Other stops reuse the policy message, and Running or
        // Completed clears the reason.
        task.StopReason = task.Status switch
        {
            UninstallExecutionTaskStatus.Failed when decision.Outcome == UninstallExecutionOutcome.Succeeded =>
                "卸载命令返回成功，但重扫仍发现产品；停止后续步骤。",
            UninstallExecutionTaskStatus.Failed => decision.Message,
            UninstallExecutionTaskStatus.Cancelled => decision.Message,
            UninstallExecutionTaskStatus.WaitingForReboot => decision.Message,
            _ => null
        };
        task.UpdatedAt = now;
        return decision;
    }

    /// <summary>
    /// For a product that is gone before its command runs. The step must be the next pending one;
    /// it counts as complete and can finish the task.
    /// </summary>
    public void MarkAlreadyAbsent(UninstallExecutionTask task, string stepId, DateTimeOffset now)
    {
        var step = FindPendingStep(task, stepId);
        step.Status = UninstallExecutionStepStatus.AlreadyAbsent;
        step.RescanConfirmedAbsent = true;
        step.CompletedAt = now;
        step.CommandWasStarted = false;
        task.Status = AllStepsComplete(task) ? UninstallExecutionTaskStatus.Completed : UninstallExecutionTaskStatus.Running;
        task.StopReason = null;
        task.UpdatedAt = now;
    }

    /// <summary>
    /// The step is looked up by ID without any order check, so any pending or running step can be
    /// failed. The task then stops with the caller's reason.
    /// </summary>
    public void FailStep(UninstallExecutionTask task, string stepId, string reason, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        var step = task.Steps.SingleOrDefault(item => string.Equals(item.StepId, stepId, StringComparison.Ordinal))
                  ?? throw new InvalidOperationException($"找不到卸载步骤 {stepId}。");
        if (step.Status is not (UninstallExecutionStepStatus.Pending or UninstallExecutionStepStatus.Running))
        {
            throw new InvalidOperationException("只有待执行或正在运行的步骤可以标记失败。");
        }

        step.Status = UninstallExecutionStepStatus.Failed;
        step.CompletedAt = now;
        task.Status = UninstallExecutionTaskStatus.Failed;
        task.StopReason = reason;
        task.UpdatedAt = now;
    }

    /// <summary>
    /// Requires both a task waiting for reboot and the named step in RebootRequired. The rescan
    /// alone decides the outcome; CompletedAt keeps the value set by CompleteStep, and only
    /// UpdatedAt moves.
    /// </summary>
    public void ResumeAfterReboot(
        UninstallExecutionTask task,
        string stepId,
        bool rescanConfirmedAbsent,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.Status != UninstallExecutionTaskStatus.WaitingForReboot)
        {
            throw new InvalidOperationException("任务当前不处于等待重启状态。");
        }

        var step = task.Steps.SingleOrDefault(item => string.Equals(item.StepId, stepId, StringComparison.Ordinal))
                  ?? throw new InvalidOperationException($"找不到卸载步骤 {stepId}。");
        if (step.Status != UninstallExecutionStepStatus.RebootRequired)
        {
            throw new InvalidOperationException("指定步骤不处于等待重启状态。");
        }

        step.RescanConfirmedAbsent = rescanConfirmedAbsent;
        step.Status = rescanConfirmedAbsent
            ? UninstallExecutionStepStatus.Succeeded
            : UninstallExecutionStepStatus.Failed;
        task.Status = rescanConfirmedAbsent
            ? AllStepsComplete(task) ? UninstallExecutionTaskStatus.Completed : UninstallExecutionTaskStatus.Running
            : UninstallExecutionTaskStatus.Failed;
        task.StopReason = rescanConfirmedAbsent
            ? null
            : "重启后重扫仍发现产品；不会重复执行卸载命令。";
        task.UpdatedAt = now;
    }

    /// <summary>
    /// An empty step list counts as complete, because All is true for an empty sequence.
    /// </summary>
    private static bool AllStepsComplete(UninstallExecutionTask task)
    {
        return task.Steps.All(item => item.Status is
            UninstallExecutionStepStatus.Succeeded or
            UninstallExecutionStepStatus.AlreadyAbsent);
    }

    /// <summary>
    /// Compares the requested ID with the lowest-Sequence pending step. Asking for any later step
    /// throws, and so does having no pending step.
    /// </summary>
    private static UninstallExecutionStep FindPendingStep(UninstallExecutionTask task, string stepId)
    {
        ArgumentNullException.ThrowIfNull(task);
        var next = task.Steps
            .Where(item => item.Status == UninstallExecutionStepStatus.Pending)
            .OrderBy(item => item.Sequence)
            .FirstOrDefault();
        if (next is null || !string.Equals(next.StepId, stepId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("只能按计划顺序启动下一个待执行步骤。");
        }

        return next;
    }
}
