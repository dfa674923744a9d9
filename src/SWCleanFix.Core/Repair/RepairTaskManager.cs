/*
 * Drives repair task manifests kept in an IRepairTaskStore. CreateAsync saves a new manifest in
 * the Created state, with backup and quarantine directories named after the task id under the
 * configured roots. Every change to an existing task goes through WithTaskLockAsync, which
 * serializes callers per task id within this instance, reloads the manifest from the store,
 * applies the change and saves the whole manifest again. TransitionAsync checks the state machine
 * and also refuses to enter Executing while any operation is pending or failed its preflight.
 * AddOperationAsync returns an existing record when its idempotency key matches and otherwise
 * records new operations only during BackingUp or Executing.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Repair;

/// <summary>
/// 管理修改型修复任务生命周期。备份先行和 Fail-Stop 不能被状态枚举绕过。
/// </summary>
public sealed class RepairTaskManager : IRepairTaskManager
{
    private readonly IRepairTaskStore _store;
    private readonly RepairStorageOptions _storageOptions;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// One gate per task id, compared case-insensitively so "abc" and "ABC" share a gate; no code
    /// here removes entries, and a gate only orders calls that go through this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _taskLocks =
        new(StringComparer.OrdinalIgnoreCase);

    public RepairTaskManager(IRepairTaskStore store, RepairStorageOptions storageOptions, TimeProvider timeProvider)
    {
        _store = store;
        _storageOptions = storageOptions;
        _timeProvider = timeProvider;
    }

    public async Task<RepairTaskManifest> CreateAsync(
        CreateRepairTaskRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null or whitespace description is rejected before anything is saved; a valid one is
        // stored trimmed.
        if (string.IsNullOrWhiteSpace(request.Description))
        {
            throw new ArgumentException("任务说明不能为空。", nameof(request));
        }

        // A single local timestamp feeds CreatedAt, UpdatedAt and the task id, so all three agree.
        var now = _timeProvider.GetLocalNow();
        var taskId = CreateTaskId(now);
        var manifest = new RepairTaskManifest
        {
            TaskId = taskId,
            Description = request.Description.Trim(),
            State = RepairTaskState.Created,
            CreatedAt = now,
            UpdatedAt = now,
            BackupDirectory = Path.Combine(_storageOptions.BackupRoot, taskId),
            QuarantineDirectory = Path.Combine(_storageOptions.QuarantineRoot, taskId)
        };

        await _store.SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
        return manifest;
    }

    public async Task<RepairTaskManifest> TransitionAsync(
        string taskId,
        RepairTaskState nextState,
        string? reason,
        CancellationToken cancellationToken)
    {
        return await WithTaskLockAsync(taskId, async manifest =>
        {
            // Both checks run before the manifest is touched, so a rejected transition throws
            // without changing history, state or the stored copy.
            RepairTaskStateMachine.EnsureTransition(manifest.State, nextState);
            EnsureTransitionRequirements(manifest, nextState);

            var now = _timeProvider.GetLocalNow();
            // A reason made only of whitespace is recorded as null; any other reason is trimmed.
            manifest.StateHistory.Add(new RepairTaskStateChange
            {
                From = manifest.State,
                To = nextState,
                ChangedAt = now,
                Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()
            });
            manifest.State = nextState;
            manifest.UpdatedAt = now;
            // LastError keeps the untrimmed reason only when the new state is Failed and is
            // cleared on every other transition, so moving from Failed to RolledBack empties it.
            manifest.LastError = nextState == RepairTaskState.Failed ? reason : null;

            await _store.SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
            return manifest;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RepairOperationRecord> AddOperationAsync(
        string taskId,
        CreateRepairOperationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Target and RuleId are checked before taking the lock, so bad requests fail without
        // loading the manifest.
        if (string.IsNullOrWhiteSpace(request.Target))
        {
            throw new ArgumentException("操作目标不能为空。", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.RuleId))
        {
            throw new ArgumentException("所有修改操作必须关联 RuleId。", nameof(request));
        }

        return await WithTaskLockAsync(taskId, async manifest =>
        {
            // A whitespace-only or missing key skips idempotency handling altogether, and the
            // operation is always added as new.
            var idempotencyKey = request.Metadata?.GetValueOrDefault("idempotencyKey")?.Trim();
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
            {
                // Take(2) is enough to tell none, one or several matches apart without scanning
                // the rest of the operations.
                var matches = manifest.Operations
                    .Where(item => string.Equals(
                        item.Metadata.GetValueOrDefault("idempotencyKey"),
                        idempotencyKey,
                        StringComparison.Ordinal))
                    .Take(2)
                    .ToArray();
                if (matches.Length > 1)
                {
                    throw new InvalidDataException(
                        $"幂等键 {idempotencyKey} 在任务中重复，禁止继续执行。");
                }
                if (matches.Length == 1)
                {
                    var existing = matches[0];
                    // Same intent means an equal operation type, a target equal ignoring case and
                    // an ordinal match on the trimmed RuleId; risk level, original state and other
                    // metadata are not compared.
                    var sameIntent = existing.OperationType == request.OperationType
                        && string.Equals(existing.Target, request.Target, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.RuleId, request.RuleId.Trim(), StringComparison.Ordinal);
                    if (!sameIntent)
                    {
                        throw new InvalidDataException(
                            $"幂等键 {idempotencyKey} 已绑定其他操作，禁止复用。");
                    }

                    // This return comes before the state check, so a retry carrying the same key
                    // still gets the recorded operation after the task has left BackingUp or
                    // Executing.
                    return existing;
                }
            }

            if (manifest.State is not (RepairTaskState.BackingUp or RepairTaskState.Executing))
            {
                throw new InvalidOperationException($"任务状态 {manifest.State} 不允许新增操作。 ");
            }

            var now = _timeProvider.GetLocalNow();
            // New operations start as Pending, which keeps the task out of Executing until a
            // caller changes Result through UpdateOperationAsync.
            var operation = new RepairOperationRecord
            {
                OperationId = CreateOperationId(),
                OperationType = request.OperationType,
                Target = request.Target,
                OriginalState = request.OriginalState,
                RuleId = request.RuleId.Trim(),
                RiskLevel = request.RiskLevel,
                StartedAt = now,
                Result = RepairOperationResult.Pending,
                RollbackSupported = request.RollbackSupported,
                RollbackStatus = request.RollbackSupported
                    ? RepairRollbackStatus.NotStarted
                    : RepairRollbackStatus.NotSupported,
                Metadata = request.Metadata is null
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(request.Metadata, StringComparer.OrdinalIgnoreCase)
            };

            manifest.Operations.Add(operation);
            manifest.UpdatedAt = now;
            await _store.SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
            return operation;
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<RepairOperationRecord> UpdateOperationAsync(
        string taskId,
        string operationId,
        Action<RepairOperationRecord> update,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        return await WithTaskLockAsync(taskId, async manifest =>
        {
            // No match raises KeyNotFoundException, while two operations whose ids differ only by
            // case make SingleOrDefault throw InvalidOperationException.
            var operation = manifest.Operations.SingleOrDefault(item =>
                string.Equals(item.OperationId, operationId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"任务 {taskId} 中不存在操作 {operationId}。 ");

            // The callback changes the loaded record in place while the lock is held; if it
            // throws, nothing is saved and the stored manifest stays as it was.
            update(operation);
            manifest.UpdatedAt = _timeProvider.GetLocalNow();
            await _store.SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
            return operation;
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<RepairTaskManifest?> GetAsync(string taskId, CancellationToken cancellationToken)
    {
        // Reads go straight to the store without the per-task gate.
        return _store.LoadAsync(taskId, cancellationToken);
    }

    public Task<IReadOnlyList<RepairTaskManifest>> ListAsync(CancellationToken cancellationToken)
    {
        return _store.ListAsync(cancellationToken);
    }

    private async Task<T> WithTaskLockAsync<T>(
        string taskId,
        Func<RepairTaskManifest, Task<T>> action,
        CancellationToken cancellationToken)
    {
        var gate = _taskLocks.GetOrAdd(taskId, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The manifest is reloaded under the gate each time, so each action starts from the
            // store's latest saved copy rather than a cached one.
            var manifest = await _store.LoadAsync(taskId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException($"不存在修复任务 {taskId}。 ");
            return await action(manifest).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a throwing action or a failed save does not leave the task
            // locked.
            gate.Release();
        }
    }

    private static string CreateTaskId(DateTimeOffset now)
    {
        // The local time as year-month-day and hour-minute-second digits, then four hex characters
        // from two random bytes; two tasks created in the same second share an id only if those
        // bytes also match, a 1 in 65,536 chance.
        return $"{now:yyyyMMdd-HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(2))}";
    }

    private static string CreateOperationId()
    {
        // Eight random bytes give a 16-character uppercase hex id.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    }

    private static void EnsureTransitionRequirements(RepairTaskManifest manifest, RepairTaskState nextState)
    {
        // Only entry into Executing has extra requirements; this includes the return from
        // WaitingForReboot.
        if (nextState != RepairTaskState.Executing)
        {
            return;
        }

        // Any operation left Pending, BackupFailed, RiskBlocked or ConfirmationRequired blocks
        // execution; other results pass, and a task with no operations passes too.
        var failedPreflight = manifest.Operations.FirstOrDefault(item =>
            item.Result == RepairOperationResult.Pending ||
            item.Result == RepairOperationResult.BackupFailed ||
            item.Result == RepairOperationResult.RiskBlocked ||
            item.Result == RepairOperationResult.ConfirmationRequired);
        if (failedPreflight is not null)
        {
            throw new InvalidOperationException($"备份操作 {failedPreflight.OperationId} 未成功，禁止进入执行阶段。");
        }
    }
}
