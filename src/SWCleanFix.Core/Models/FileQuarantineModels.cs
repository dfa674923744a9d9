/*
 * Holds the data passed through moving a file into quarantine and rolling it back. A request
 * describes the source file and how it was classified. The quarantine result ties the original and
 * quarantine paths to a metadata snapshot. Rollback results collect one outcome per operation
 * under the task's final state.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record FileQuarantineRequest(
    string SourcePath,
    string RuleId,
    string Reason,
    string Product,
    string Version,
    RiskLevel RiskLevel,
    bool IsProtected,
    bool IsSharedComponent,
    bool IsOtherDassaultSoftware,
    bool IsUncertain);

/// <summary>
/// Size, file and directory counts sit beside one path, so one snapshot can describe a folder as
/// well as a file.
/// </summary>
public sealed class FileInventorySnapshot
{
    public string FullPath { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public long TotalSize { get; set; }
    public int FileCount { get; set; }
    public int DirectoryCount { get; set; }
    public DateTime CreationTimeUtc { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
    public FileAttributes Attributes { get; set; }
    public string SecurityDescriptorSddl { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a snapshot can carry no content hash at all.
    /// </summary>
    public string? ContentHash { get; set; }
    public string HashStrategy { get; set; } = string.Empty;
}

public sealed record FileQuarantineResult(
    string TaskId,
    string OperationId,
    string OriginalPath,
    string QuarantinePath,
    FileInventorySnapshot Snapshot);

/// <summary>
/// Restored path and error are both nullable, so an item need not report either.
/// </summary>
public sealed record FileRollbackItemResult(
    string OperationId,
    string OriginalPath,
    string? RestoredPath,
    RepairRollbackStatus Status,
    string? Error);

public sealed record FileRollbackResult(
    string TaskId,
    RepairTaskState FinalState,
    IReadOnlyList<FileRollbackItemResult> Items);
