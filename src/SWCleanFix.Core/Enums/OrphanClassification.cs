/*
 * Four grades of whether an item is orphaned, from ConfirmedOrphan to NotOrphan.
 */
namespace SWCleanFix.Core.Enums;

public enum OrphanClassification
{
    ConfirmedOrphan,
    LikelyOrphan,
    Uncertain,
    NotOrphan
}
