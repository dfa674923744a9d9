/*
 * Maps an msiexec exit code and a timeout flag to an assessment carrying an outcome, three boolean
 * flags and a message. The orchestrator calls this once per operation and turns the outcome into a
 * run status. Any code not listed is Failed, so an unknown code is never treated as success.
 */
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Core.DeepRepair;

/// <summary>
/// 对官方 msiexec 退出码进行语义分类。它只解释证据，不把未知状态改判为成功。
/// </summary>
public static class MsiExecutionResultInterpreter
{
    /// <summary>根据退出码和进程监督状态生成最终执行评估。</summary>
    /// <param name="exitCode">msiexec 返回码；超时时不会作为可靠结果使用。</param>
    /// <param name="timedOut">受保护命令是否超过有界执行时间。</param>
    /// <returns>不可变的执行结果评估。</returns>
    public static MsiExecutionAssessment Interpret(int exitCode, bool timedOut = false)
    {
        // The timeout is checked first, so even exit code 0 after a timeout yields TimedOut with
        // all three flags false.
        if (timedOut)
        {
            return new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.TimedOut,
                false,
                false,
                false,
                "Windows Installer 操作超时；保留日志和现场，禁止自动重试。");
        }

        // The first flag is true only for 0, 1641 and 3010, the second only for 1641 and 3010, and
        // the third only for 1618.
        return exitCode switch
        {
            0 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.Succeeded,
                true,
                false,
                false,
                "Windows Installer 操作成功。"),
            1641 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.SucceededRebootRequired,
                true,
                true,
                false,
                "Windows Installer 操作成功并已启动重启。"),
            3010 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.SucceededRebootRequired,
                true,
                true,
                false,
                "Windows Installer 操作成功，需要重启后完成。"),
            1602 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.UserCancelled,
                false,
                false,
                false,
                "用户取消了 Windows Installer 操作。"),
            1618 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.InstallerBusy,
                false,
                false,
                true,
                "另一个 Windows Installer 操作正在运行；等待其结束后重新诊断。"),
            1612 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.SourceMissing,
                false,
                false,
                false,
                "安装来源不可用；必须提供同版本官方原始来源，禁止伪造缓存。"),
            1605 or 1614 => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.ProductNotInstalled,
                false,
                false,
                false,
                "Windows Installer 未确认该产品处于已安装状态；转入孤立记录复核。"),
            _ => new MsiExecutionAssessment(
                exitCode,
                MsiExecutionOutcome.Failed,
                false,
                false,
                false,
                $"Windows Installer 返回错误 {exitCode}；保留详细日志并停止后续写操作。")
        };
    }
}
