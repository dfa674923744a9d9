/*
 * Generic envelope pairing an execution status, a data payload and messages. Its three factories
 * always set Data: Success and Partial fix the status, while Failure takes whatever status the
 * caller passes.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed class ModuleResult<T>
{
    public ModuleExecutionStatus Status { get; init; }

    public T? Data { get; init; }

    public IReadOnlyList<string> Messages { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The params array is stored as passed, with no copy.
    /// </summary>
    public static ModuleResult<T> Success(T data, params string[] messages) =>
        new()
        {
            Status = ModuleExecutionStatus.Success,
            Data = data,
            Messages = messages
        };

    /// <summary>
    /// ToArray enumerates the source once and stores a snapshot, so a lazy sequence is not re-run
    /// later.
    /// </summary>
    public static ModuleResult<T> Partial(T data, IEnumerable<string> messages) =>
        new()
        {
            Status = ModuleExecutionStatus.PartialSuccess,
            Data = data,
            Messages = messages.ToArray()
        };

    public static ModuleResult<T> Failure(T data, ModuleExecutionStatus status, params string[] messages) =>
        new()
        {
            Status = status,
            Data = data,
            Messages = messages
        };
}
