/*
 * Runs reg.exe from the system directory through the command runner. It appends "/reg:32" or
 * "/reg:64" for those two views and no switch for any other view. A run longer than two minutes
 * throws TimeoutException. A non-zero exit code throws InvalidOperationException naming the first
 * argument and carrying standard error flattened to one line.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Repair;

/// <summary>通过 ICommandRunner 运行系统 reg.exe，附加与注册表视图对应的 /reg 开关，超时或非零退出代码即失败。</summary>
internal static class RegistryCommand
{
    public static async Task RunAsync(
        ICommandRunner commandRunner,
        IEnumerable<string> arguments,
        RegistryViewTarget view,
        CancellationToken cancellationToken)
    {
        // Example: ["export", "HKLM\Software\Vendor", file, "/y"] with Registry64 ends as [...,
        // "/y", "/reg:64"].
        var all = arguments.ToList();
        if (view == RegistryViewTarget.Registry32)
            all.Add("/reg:32");
        else if (view == RegistryViewTarget.Registry64)
            all.Add("/reg:64");
        var result = await commandRunner.RunAsync(new CommandExecutionRequest(
            Path.Combine(Environment.SystemDirectory, "reg.exe"),
            all,
            TimeSpan.FromMinutes(2)), cancellationToken).ConfigureAwait(false);
        if (result.TimedOut)
            throw new TimeoutException($"reg.exe {all[0]} 超过两分钟，已终止。");
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"reg.exe {all[0]} 返回退出代码 {result.ExitCode}：{result.StandardError.Replace('\r', ' ').Replace('\n', ' ').Trim()}");
    }
}
