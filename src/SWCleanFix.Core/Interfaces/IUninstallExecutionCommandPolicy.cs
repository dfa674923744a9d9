/*
 * Turns one uninstall execution step plus a log path into a CommandExecutionRequest.
 */
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Interfaces;

public interface IUninstallExecutionCommandPolicy
{
    CommandExecutionRequest Create(UninstallExecutionStep step, string logPath);
}
