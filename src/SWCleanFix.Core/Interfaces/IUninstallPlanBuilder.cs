/*
 * Builds an uninstall plan synchronously from a plan request.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IUninstallPlanBuilder
{
    UninstallPlan Build(UninstallPlanRequest request);
}
