using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;

namespace SWCleanFix.Tests;

/// <summary>Stands for the Windows uninstall registry, Windows Installer and SOLIDWORKS registry reads.</summary>
internal sealed class FakeWindowsInventory : IInstalledProductScanner, IWindowsInstallerInventoryService, IRegistryScanner
{
    public List<InstalledProduct> UninstallEntries { get; } = [];
    public List<InstalledProduct> MsiProducts { get; } = [];
    public List<RegistryItem> RegistryItems { get; } = [];
    public Exception? RegistryFailure { get; set; }

    /// <summary>
    /// Explicit implementations let one object serve all three ScanAsync methods, which share a
    /// signature; callers reach each one through its interface type.
    /// </summary>
    Task<ModuleResult<IReadOnlyList<InstalledProduct>>> IInstalledProductScanner.ScanAsync(CancellationToken cancellationToken) =>
        Task.FromResult(ModuleResult<IReadOnlyList<InstalledProduct>>.Success(UninstallEntries.ToArray()));

    Task<ModuleResult<IReadOnlyList<InstalledProduct>>> IWindowsInstallerInventoryService.ScanAsync(CancellationToken cancellationToken) =>
        Task.FromResult(ModuleResult<IReadOnlyList<InstalledProduct>>.Success(MsiProducts.ToArray()));

    /// <summary>
    /// When RegistryFailure is set, the exception is thrown by the call itself rather than returned
    /// in a faulted task.
    /// </summary>
    Task<ModuleResult<IReadOnlyList<RegistryItem>>> IRegistryScanner.ScanAsync(CancellationToken cancellationToken) =>
        RegistryFailure is null
            ? Task.FromResult(ModuleResult<IReadOnlyList<RegistryItem>>.Success(RegistryItems.ToArray()))
            : throw RegistryFailure;
}

/// <summary>Stands for the Windows administrator check.</summary>
internal sealed class FakeRuntimeGuard : IRepairRuntimeGuard
{
    public bool IsAdministrator { get; set; } = true;
    public bool RulesHealthy { get; set; } = true;
}

/// <summary>Stands for reg.exe, msiexec.exe and the other Windows programs that ICommandRunner starts.</summary>
internal sealed class FakeCommandRunner : ICommandRunner
{
    public List<CommandExecutionRequest> Requests { get; } = [];
    /// <summary>
    /// The default reply is built from 0, two empty strings and false for any request; tests can
    /// swap in a delegate that inspects the request.
    /// </summary>
    public Func<CommandExecutionRequest, CommandExecutionResult> Respond { get; set; } = _ => new CommandExecutionResult(0, string.Empty, string.Empty, false);

    public Task<CommandExecutionResult> RunAsync(CommandExecutionRequest request, CancellationToken cancellationToken)
    {
        // Recording comes before Respond runs, so the request still appears in Requests if the
        // delegate throws.
        Requests.Add(request);
        return Task.FromResult(Respond(request));
    }
}

internal static class Products
{
    /// <summary>
    /// Supplying a product code marks the entry as Windows Installer. The Id is built from the
    /// name, so two entries with the same name share an Id.
    /// </summary>
    public static InstalledProduct SolidWorks(string name, string version, string? installLocation = null, string? productCode = null) => new()
    {
        Id = "HKLM-Registry64-" + name,
        DisplayName = name,
        DisplayVersion = version,
        Publisher = "Dassault Systemes SolidWorks Corp",
        ProductCode = productCode,
        InstallLocation = installLocation,
        IsWindowsInstaller = productCode is not null,
        InstallContext = ProductInstallContext.Machine,
        State = ProductState.Installed,
        DetectedSolidWorksVersion = version,
        DetectedProduct = "SOLIDWORKS",
        IsSolidWorksRelated = true,
        IsDassaultRelated = true,
        RiskLevel = RiskLevel.Medium,
        RecommendedAction = RecommendedAction.RegularUninstall,
        Evidence = ["SW-PRODUCT-001"]
    };
}
