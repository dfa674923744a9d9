/*
 * Checks an uninstall command candidate against its product, returning an
 * UninstallCommandTrustResult.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IUninstallCommandTrustVerifier
{
    UninstallCommandTrustResult Verify(
        InstalledProduct product,
        UninstallCommandCandidate command);
}
