/*
 * Builds a read-only snapshot of the machine: OS version, architecture, user, UI language, boot
 * time, administrator membership, free space on the system drive, virtual machine markers and
 * pending reboot reasons. Values from the runtime are filled in at once. Each further probe runs
 * inside Read, which turns an expected exception into a message naming that probe and leaves the
 * affected fields as they were. Any message makes the result partial rather than failing the scan,
 * and every registry read here goes through the 64-bit view of HKEY_LOCAL_MACHINE.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Infrastructure.Runtime;

/// <summary>只读采集 Windows 环境、权限、磁盘空间、虚拟机特征和待重启原因。</summary>
public sealed class WindowsSystemScanner : ISystemScanner
{
    /// <summary>
    /// Substrings searched, ignoring case, in the BIOS manufacturer and product name.
    /// </summary>
    private static readonly string[] VirtualMachineMarkers = ["VMware", "VirtualBox", "Virtual Machine", "QEMU", "KVM", "Xen", "Parallels"];
    private readonly ILogger<WindowsSystemScanner> _logger;

    public WindowsSystemScanner(ILogger<WindowsSystemScanner> logger)
    {
        _logger = logger;
    }

    public Task<ModuleResult<SystemSnapshot>> ScanAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            var messages = new List<string>();
            // Boot time is now minus the milliseconds since boot, so a TickCount64 of 3,600,000
            // puts the start one hour ago. WindowsVersion starts as the runtime's version string
            // and is replaced below when the registry has a product name.
            var snapshot = new SystemSnapshot
            {
                WindowsVersion = Environment.OSVersion.VersionString,
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                CurrentUser = Environment.UserName,
                SystemLanguage = CultureInfo.InstalledUICulture.Name,
                SystemStartedAt = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64)
            };

            Read("管理员权限", messages, () =>
            {
                using var identity = WindowsIdentity.GetCurrent();
                snapshot.IsAdministrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            });
            // The system drive is the root of the system directory, for example "C:\".
            // AvailableFreeSpace is the space the current user may use there.
            Read("系统盘可用空间", messages, () =>
            {
                snapshot.SystemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? string.Empty;
                snapshot.AvailableDiskSpace = new DriveInfo(snapshot.SystemDrive).AvailableFreeSpace;
            });
            Read("Windows 版本", messages, () =>
            {
                using var key = OpenLocalMachine(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var product = key?.GetValue("ProductName")?.ToString();
                var display = key?.GetValue("DisplayVersion")?.ToString();
                var build = key?.GetValue("CurrentBuild")?.ToString();
                // Present parts are joined with spaces, so "Windows 10 Pro", "22H2" and build
                // "19045" give "Windows 10 Pro 22H2 Build 19045". A missing display version is
                // simply left out.
                if (!string.IsNullOrWhiteSpace(product))
                    snapshot.WindowsVersion = string.Join(" ", new[] { product, display, build is null ? null : "Build " + build }.Where(value => !string.IsNullOrWhiteSpace(value)));
            });
            Read("虚拟机特征", messages, () =>
            {
                using var key = OpenLocalMachine(@"HARDWARE\DESCRIPTION\System\BIOS");
                var identity = $"{key?.GetValue("SystemManufacturer")} {key?.GetValue("SystemProductName")}".Trim();
                // An empty identity means neither value was found, and null is stored instead of
                // false.
                snapshot.IsVirtualMachine = identity.Length == 0
                    ? null
                    : VirtualMachineMarkers.Any(marker => identity.Contains(marker, StringComparison.OrdinalIgnoreCase));
            });
            Read("待重启状态", messages, () =>
            {
                // ReadRebootReasons is lazy, so its registry reads run during AddRange inside this
                // Read, and their exceptions are caught here.
                snapshot.RebootReasons.AddRange(ReadRebootReasons());
                snapshot.RebootRequired = snapshot.RebootReasons.Count > 0;
            });

            _logger.LogInformation("System snapshot read with {RebootReasonCount} pending reboot reasons", snapshot.RebootReasons.Count);
            return messages.Count == 0
                ? ModuleResult<SystemSnapshot>.Success(snapshot)
                : ModuleResult<SystemSnapshot>.Partial(snapshot, messages);
        }, cancellationToken);
    }

    /// <summary>
    /// Each check opens its key, yields at most one reason and closes the key before the next
    /// check. The first two checks only test whether the key exists.
    /// </summary>
    private static IEnumerable<string> ReadRebootReasons()
    {
        using (var key = OpenLocalMachine(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
        {
            if (key is not null) yield return "Windows 组件服务（CBS）要求重启";
        }

        using (var key = OpenLocalMachine(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
        {
            if (key is not null) yield return "Windows 更新要求重启";
        }

        using (var key = OpenLocalMachine(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
        {
            // Only a multi-string value with at least one entry counts.
            if (key?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 })
                yield return "存在待重启完成的文件替换（PendingFileRenameOperations）";
        }

        using (var active = OpenLocalMachine(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName"))
        using (var pending = OpenLocalMachine(@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName"))
        {
            var activeName = active?.GetValue("ComputerName")?.ToString();
            var pendingName = pending?.GetValue("ComputerName")?.ToString();
            // Both names must be readable. Names that differ, compared ignoring case, mean a
            // rename that takes effect on restart.
            if (activeName is not null && pendingName is not null && !string.Equals(activeName, pendingName, StringComparison.OrdinalIgnoreCase))
                yield return "计算机名修改等待重启生效";
        }
    }

    private static RegistryKey? OpenLocalMachine(string path)
    {
        // The subkey from OpenSubKey has its own handle, so disposing the base key here does not
        // close it. Callers own and dispose the returned key, and null means the key does not
        // exist.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return baseKey.OpenSubKey(path, writable: false);
    }

    private static void Read(string name, List<string> messages, Action read)
    {
        try
        {
            // Only the filtered exception types become messages. Any other exception propagates
            // and fails the whole scan.
            read();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException
            or ArgumentException or PlatformNotSupportedException)
        {
            messages.Add($"无法读取{name}：{ex.Message}");
        }
    }
}
