/*
 * Immutable record of whether an operation's evidence is consistent, with an optional path and
 * hashes.
 */
namespace SWCleanFix.Infrastructure.Repair;

public sealed record RepairOperationEvidence(
    bool IsConsistent,
    string Summary,
    string? PhysicalPath = null,
    string? ExpectedSha256 = null,
    string? ActualSha256 = null);
