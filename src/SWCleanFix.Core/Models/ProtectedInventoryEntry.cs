/*
 * Value-compared record pairing a category and identity with a fingerprint.
 */
namespace SWCleanFix.Core.Models;

public sealed record ProtectedInventoryEntry(
    string Category,
    string Identity,
    string Fingerprint);
