/*
 * Immutable outcome of one registry deletion: the path, whether it was deleted, and when it
 * completed.
 */
namespace SWCleanFix.Core.Models;

public sealed record RegistryDeleteResult(
    string TaskId,
    string OperationId,
    string RegistryPath,
    bool Deleted,
    DateTimeOffset CompletedAt);
