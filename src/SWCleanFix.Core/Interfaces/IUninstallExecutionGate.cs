/*
 * Prepares an uninstall execution from an authorization request and returns a preparation result.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IUninstallExecutionGate
{
    UninstallExecutionPreparationResult Prepare(
        UninstallExecutionAuthorizationRequest request);
}
