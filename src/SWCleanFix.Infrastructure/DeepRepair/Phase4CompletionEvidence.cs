/*
 * Immutable input and output records for checking completion evidence, with paths, expected
 * SHA-256 hashes, target version and machine name.
 */
namespace SWCleanFix.Infrastructure.DeepRepair;

public sealed record Phase4CompletionEvidenceRequest(
    string EvidenceDirectory,
    string ExternalBackupDirectory,
    string ExpectedSummarySha256,
    string TargetVersion,
    string CurrentMachineName);

public sealed record Phase4CompletionBackupEvidence(
    string OperationId,
    string RegistryPath,
    string ExternalBackupPath,
    long FileSize,
    string Sha256);
