/*
 * Immutable request for a system restore point that carries only a rule ID.
 */
namespace SWCleanFix.Core.Models;

public sealed record SystemRestorePointRequest(string RuleId);
