/*
 * Provides one extension method that puts the scanners, repair storage, registry and file repair
 * services, and uninstall and installer execution services into a dependency injection container.
 * Each service is a single shared instance per container. Fixed storage roots under the
 * machine-wide application data folder and the system clock are registered alongside them, and the
 * same collection is returned for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SWCleanFix.Core.DeepRepair;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Security;
using SWCleanFix.Core.Uninstall;
using SWCleanFix.Infrastructure.FileSystem;
using SWCleanFix.Infrastructure.Inventory;
using SWCleanFix.Infrastructure.Registry;
using SWCleanFix.Infrastructure.Repair;
using SWCleanFix.Infrastructure.Runtime;
using SWCleanFix.Infrastructure.Uninstall;

namespace SWCleanFix.Infrastructure;

public static class DependencyInjection
{
    /// <summary>注册 Windows 扫描模块、修复任务存储和修复服务；调用方先注册的同类服务保持优先。</summary>
    public static IServiceCollection AddSWCleanFixInfrastructure(this IServiceCollection services)
    {
        // On typical Windows this is C:\ProgramData\SWCleanFix, with Backups and Quarantine
        // subfolders; it is computed even when a caller's own storage options win.
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SWCleanFix");
        services.TryAddSingleton(new RepairStorageOptions(Path.Combine(dataRoot, "Backups"), Path.Combine(dataRoot, "Quarantine")));
        // Services that take a TimeProvider read the system clock unless a caller registered
        // another provider first, for example a fake one in tests.
        services.TryAddSingleton(TimeProvider.System);
        // Registration order within this list does not matter for constructor injection, because
        // the container builds dependencies when a service is first requested.
        services.TryAddSingleton<IRepairTaskStore, JsonRepairTaskStore>();
        services.TryAddSingleton<ICommandRunner, SafeCommandRunner>();
        services.TryAddSingleton<IRepairRuntimeGuard, WindowsRepairRuntimeGuard>();
        services.TryAddSingleton<IRepairSafetyPolicy, RepairSafetyPolicy>();
        services.TryAddSingleton<ISystemScanner, WindowsSystemScanner>();
        services.TryAddSingleton<IInstalledProductScanner, InstalledProductRegistryScanner>();
        services.TryAddSingleton<IWindowsInstallerInventoryService, WindowsInstallerInventoryService>();
        services.TryAddSingleton<IFileSystemScanner, KnownLocationFileSystemScanner>();
        services.TryAddSingleton<IRegistryScanner, SolidWorksRegistryScanner>();
        services.TryAddSingleton<IProcessScanner, SolidWorksProcessScanner>();
        services.TryAddSingleton<IServiceScanner, SolidWorksServiceScanner>();
        services.TryAddSingleton<IProtectedDataScanner, ProtectedDataScanner>();
        services.TryAddSingleton<IRegistryBackupService, RegistryBackupService>();
        services.TryAddSingleton<IRegistryDeleteService, RegistryDeleteService>();
        services.TryAddSingleton<IRegistryRollbackService, RegistryRollbackService>();
        services.TryAddSingleton<IFileQuarantineService, FileQuarantineService>();
        services.TryAddSingleton<ISystemRestorePointService, SystemRestorePointService>();
        // Registered as its concrete type, so consumers must depend on the class itself.
        services.TryAddSingleton<RepairEvidenceInspector>();
        services.TryAddSingleton<IUninstallCommandResolver, UninstallCommandResolver>();
        services.TryAddSingleton<IUninstallCommandTrustVerifier, UninstallCommandTrustVerifier>();
        services.TryAddSingleton<IUninstallPlanBuilder, UninstallPlanBuilder>();
        services.TryAddSingleton<IUninstallExecutionGate, UninstallExecutionGate>();
        services.TryAddSingleton<IUninstallExecutionCommandPolicy, UninstallExecutionCommandPolicy>();
        services.TryAddSingleton<IUninstallExecutionOrchestrator, UninstallExecutionOrchestrator>();
        services.TryAddSingleton<IMsiExecutionOrchestrator, MsiExecutionOrchestrator>();
        return services;
    }
}
