/*
 * Maps one installed product to an uninstall command candidate, synchronously.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IUninstallCommandResolver
{
    UninstallCommandCandidate Resolve(InstalledProduct product);
}
