/*
 * Carries out an authorized uninstall plan and leaves an evidence trail on disk. The gate first
 * authorizes the request, and the decision is written to preparation.json even when it is refused.
 * Once authorized, the code rescans the system, running processes and products, then asks the
 * state machine for steps one at a time. A step whose product is already gone is skipped;
 * otherwise its command runs and the products are rescanned. The step is then completed with the
 * exit code and whether the product disappeared. task-state.json is rewritten after every state
 * change. Cancellation and I/O or data errors mark the running step failed, or otherwise the task.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Uninstall;

namespace SWCleanFix.Infrastructure.Uninstall;

public sealed partial class UninstallExecutionOrchestrator
{
    public async Task<UninstallExecutionResult> ExecuteAsync(
        UninstallExecutionRequest request,
        IProgress<UninstallExecutionProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Directory.CreateDirectory does nothing if the folder already exists, so creating it
        // twice is harmless.
        var evidenceDirectory = CreateEvidenceDirectory();
        Directory.CreateDirectory(evidenceDirectory);
        var preparation = gate.Prepare(new UninstallExecutionAuthorizationRequest
        {
            Plan = request.Plan,
            ApprovedPlanFingerprint = request.ApprovedPlanFingerprint,
            ConfirmedTargetVersion = request.ConfirmedTargetVersion,
            ConfirmedExecutionItemCount = request.ConfirmedExecutionItemCount,
            ConfirmationText = request.ConfirmationText
        });
        var preparationPath = Path.Combine(evidenceDirectory, "preparation.json");
        // This is written before the authorization check, so a refused request still leaves its
        // reasons on disk.
        await WriteJsonAtomicAsync(preparationPath, preparation, cancellationToken);
        if (!preparation.IsAuthorized || preparation.Task is null)
        {
            // No task is returned. The caller gets only the evidence folder and the gate's
            // blocking reasons.
            return new UninstallExecutionResult(null, evidenceDirectory, preparation.BlockingReasons);
        }

        var task = preparation.Task;
        task.PreparationEvidencePath = preparationPath;
        task.ExecutionEvidencePath = evidenceDirectory;
        var taskPath = Path.Combine(evidenceDirectory, "task-state.json");
        var stateMachine = new UninstallExecutionStateMachine(new UninstallExitCodePolicy());
        var total = task.Steps.Count;
        try
        {
            var system = await systemScanner.ScanAsync(cancellationToken);
            // If the process scan has no data, the blocking list becomes empty. Only processes
            // flagged as possibly blocking an install count.
            var blocking = (await processScanner.ScanAsync(cancellationToken)).Data?.Where(item => item.MayBlockInstall).ToArray() ?? [];
            var current = await ScanProductsAsync(cancellationToken);
            EnsureReadable(current.registry.Status, current.msi.Status);
            EnsurePreservedProductsRemain(request.Plan, current.products);
            // Data may be null, so comparing with true treats a missing snapshot as "no reboot
            // pending".
            if (system.Data?.RebootRequired == true)
            {
                FailWithoutStarting(task, "系统存在待重启状态，请重启后重新扫描：" + string.Join("；", system.Data.RebootReasons), timeProvider.GetUtcNow());
            }
            else if (blocking.Length > 0)
            {
                FailWithoutStarting(task, "仍有可能占用文件的程序在运行：" + string.Join("、", blocking.Select(item => item.ProcessName)), timeProvider.GetUtcNow());
            }

            // The task is saved before the loop, so a task that failed before starting still has a
            // state file.
            await PersistTaskAsync(taskPath, task, cancellationToken);
            while (stateMachine.GetNextStep(task) is { } step)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // current is refreshed after every command, so a product removed as a side effect
                // of an earlier step is recorded as already absent instead of being run again.
                if (!IsProductPresent(step, current.products))
                {
                    stateMachine.MarkAlreadyAbsent(task, step.StepId, timeProvider.GetUtcNow());
                    await PersistTaskAsync(taskPath, task, cancellationToken);
                    progress?.Report(new UninstallExecutionProgress(task.Steps.Count(IsComplete), total, $"{step.DisplayName} 已不存在，跳过。"));
                    continue;
                }

                // The log name uses a two-digit sequence, so Sequence 3 gives step-03.log.
                step.LogPath = Path.Combine(evidenceDirectory, $"step-{step.Sequence:00}.log");
                var command = commandPolicy.Create(step, step.LogPath);
                // The Running state is saved before the command starts, so an interruption during
                // the run leaves a Running record on disk.
                stateMachine.StartStep(task, step.StepId, timeProvider.GetUtcNow());
                await PersistTaskAsync(taskPath, task, cancellationToken);
                progress?.Report(new UninstallExecutionProgress(task.Steps.Count(IsComplete), total, $"正在卸载 {step.DisplayName}……"));
                var result = await commandRunner.RunAsync(command, cancellationToken);
                step.StandardOutputSummary = Limit(result.StandardOutput);
                step.StandardErrorSummary = Limit(result.StandardError);
                current = await ScanProductsAsync(cancellationToken);
                // The extra wait applies only to installation-manager steps that exited with code
                // 0. Other steps use the single rescan above.
                if (IsOfficialInstallationManagerStep(step) && result.ExitCode == 0)
                {
                    current = await WaitForOfficialUninstallAsync(step, request.Plan, current, cancellationToken);
                }

                EnsureReadable(current.registry.Status, current.msi.Status);
                // The step's outcome depends on both the exit code and the rescan showing the
                // product gone.
                stateMachine.CompleteStep(task, step.StepId, result.ExitCode, !IsProductPresent(step, current.products), timeProvider.GetUtcNow());
                await PersistTaskAsync(taskPath, task, cancellationToken);
                // Products the plan keeps are checked again after each step, as well as once
                // before the loop.
                EnsurePreservedProductsRemain(request.Plan, current.products);
                progress?.Report(new UninstallExecutionProgress(task.Steps.Count(IsComplete), total, $"{step.DisplayName}：{step.Status}"));
            }
        }
        catch (OperationCanceledException)
        {
            var running = task.Steps.FirstOrDefault(item => item.Status == UninstallExecutionStepStatus.Running);
            if (running is not null)
                stateMachine.FailStep(task, running.StepId, "卸载执行已被用户取消。", timeProvider.GetUtcNow());
            else
                task.Status = UninstallExecutionTaskStatus.Cancelled;
            // The token is already cancelled, so this save must not observe it. The exception is
            // then rethrown to the caller.
            await PersistTaskWithoutCancellationAsync(taskPath, task);
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            var running = task.Steps.FirstOrDefault(item => item.Status == UninstallExecutionStepStatus.Running);
            if (running is not null)
                stateMachine.FailStep(task, running.StepId, exception.Message, timeProvider.GetUtcNow());
            else
                FailWithoutStarting(task, exception.Message, timeProvider.GetUtcNow());
        }

        await PersistTaskWithoutCancellationAsync(taskPath, task);
        // The reason list holds the task's StopReason when one is set and is empty otherwise.
        return new UninstallExecutionResult(task, evidenceDirectory, task.StopReason is null ? [] : [task.StopReason]);
    }
}
