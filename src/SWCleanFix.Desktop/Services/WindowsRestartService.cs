/*
 * Restarts Windows by running the system shutdown.exe with a five-second delay, a reason code and
 * a message, without opening a window.
 */
using System.Diagnostics;
using System.IO;

namespace SWCleanFix.Desktop.Services;

public sealed class WindowsRestartService
{
    public void Restart()
    {
        var shutdown = Path.Combine(Environment.SystemDirectory, "shutdown.exe");
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = shutdown,
            Arguments = "/r /t 5 /d p:4:1 /c \"SWCleanFix 将在重新登录后恢复卸载准备\"",
            UseShellExecute = false,
            CreateNoWindow = true
        });
        // A null result means no process was started, which is raised as an exception.
        if (process is null)
        {
            throw new InvalidOperationException("无法启动 Windows 重启命令。");
        }
    }
}
