using System.Collections.Generic;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.DeepRepair;

public sealed record Phase4CompletionEvidenceValidation(
    bool IsValid,
    string TargetVersion,
    string TaskId,
    string SummarySha256,
    string RootPlanFingerprint,
    string ProtectedInventoryFingerprint,
    string EvidenceFingerprint,
    bool ProtectedInventoryUnchanged,
    bool TargetRootsAbsent,
    IReadOnlyList<ProtectedInventoryEntry> ProtectedInventory,
    IReadOnlyList<Phase4CompletionBackupEvidence> Backups,
    IReadOnlyList<string> Blockers);
