/*
 * Maps an uninstaller exit code to a fixed decision: 0 is success, 1602 is cancelled, 1641 and
 * 3010 require a reboot, and every other code, negatives included, is a failure with the code in
 * its message.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.Uninstall;

public sealed class UninstallExitCodePolicy
{
    public UninstallExitCodeDecision Classify(int exitCode)
    {
        // The second flag is true only for the two reboot codes; the first is true for every code
        // except 0.
        return exitCode switch
        {
            0 => new UninstallExitCodeDecision(
                exitCode,
                UninstallExecutionOutcome.Succeeded,
                false,
                false,
                "官方卸载程序执行成功。"),
            1602 => new UninstallExitCodeDecision(
                exitCode,
                UninstallExecutionOutcome.Cancelled,
                true,
                false,
                "用户取消了卸载。"),
            1641 => new UninstallExitCodeDecision(
                exitCode,
                UninstallExecutionOutcome.RebootRequired,
                true,
                true,
                "卸载程序已启动重启；任务等待重启后核验。"),
            3010 => new UninstallExitCodeDecision(
                exitCode,
                UninstallExecutionOutcome.RebootRequired,
                true,
                true,
                "卸载成功但需要重启；任务等待重启后核验。"),
            _ => new UninstallExitCodeDecision(
                exitCode,
                UninstallExecutionOutcome.Failed,
                true,
                false,
                $"卸载程序返回失败代码 {exitCode}。")
        };
    }
}
