/*
 * Supplies the two repair preconditions: whether the rule provider reports healthy rules, and
 * whether the current Windows identity is in the built-in Administrators role. The role is checked
 * again on every read.
 */
using System.Security.Principal;
using SWCleanFix.Core.Interfaces;

namespace SWCleanFix.Infrastructure.Repair;

public sealed class WindowsRepairRuntimeGuard : IRepairRuntimeGuard
{
    private readonly IRuleProvider _rules;

    public WindowsRepairRuntimeGuard(IRuleProvider rules)
    {
        _rules = rules;
    }

    public bool RulesHealthy => _rules.IsHealthy;

    public bool IsAdministrator
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
