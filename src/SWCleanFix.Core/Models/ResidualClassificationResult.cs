/*
 * Immutable pairing of an orphan classification with the reason text for it.
 */
using SWCleanFix.Core.Enums;

namespace SWCleanFix.Core.Models;

public sealed record ResidualClassificationResult(
    OrphanClassification Classification,
    string Reason);
