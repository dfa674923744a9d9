/*
 * Manages repair task manifests, all addressed by task id. A task is created, moved between
 * RepairTaskState values with an optional reason, and given operation records that are later
 * updated. UpdateOperationAsync takes a delegate that changes the record instead of taking new
 * values. GetAsync and ListAsync read manifests back.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IRepairTaskManager
{
    Task<RepairTaskManifest> CreateAsync(
        CreateRepairTaskRequest request,
        CancellationToken cancellationToken);

    Task<RepairTaskManifest> TransitionAsync(
        string taskId,
        RepairTaskState nextState,
        string? reason,
        CancellationToken cancellationToken);

    Task<RepairOperationRecord> AddOperationAsync(
        string taskId,
        CreateRepairOperationRequest request,
        CancellationToken cancellationToken);

    Task<RepairOperationRecord> UpdateOperationAsync(
        string taskId,
        string operationId,
        Action<RepairOperationRecord> update,
        CancellationToken cancellationToken);

    Task<RepairTaskManifest> GetAsync(string taskId, CancellationToken cancellationToken);

    Task<IReadOnlyList<RepairTaskManifest>> ListAsync(CancellationToken cancellationToken);
}
