/*
 * Immutable progress update pairing a percentage with the reporting module and a message.
 */
namespace SWCleanFix.Core.Models;

public sealed record ScanProgress(
    int Percentage,
    string Module,
    string Message);
