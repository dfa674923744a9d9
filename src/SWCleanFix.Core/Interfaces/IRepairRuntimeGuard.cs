/*
 * Exposes two runtime preconditions: whether the process has administrator rights and whether the
 * rules are healthy.
 */
namespace SWCleanFix.Core.Interfaces;

public interface IRepairRuntimeGuard
{
    bool IsAdministrator { get; }
    bool RulesHealthy { get; }
}
