/*
 * Rebuilds the application's startup service composition, with the per-user log, report, update
 * and preference folders moved under a temporary root. The container is built with ValidateOnBuild
 * and ValidateScopes, so a missing dependency or a scope mismatch fails at BuildServiceProvider
 * rather than at first use. The test then resolves every type the main view model depends on. It
 * also checks that the rules shipped in the build output are healthy and are chosen over an
 * external package. Finally, it checks that the shipped support matrix currently loads as
 * unavailable.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Analysis;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Repair;
using SWCleanFix.Core.Residual;
using SWCleanFix.Core.Scan;
using SWCleanFix.Desktop.Services;
using SWCleanFix.Infrastructure;
using SWCleanFix.Infrastructure.Repair;
using SWCleanFix.Reporting;
using SWCleanFix.Reporting.Diagnostics;
using SWCleanFix.Reporting.Logs;
using SWCleanFix.Rules;
using SWCleanFix.Updater;

namespace SWCleanFix.Tests.Desktop;

public sealed class StartupCompositionTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void ServicesComposedAsAppOnStartupValidateAndResolveEveryMainViewModelDependency()
    {
        // App.OnStartup's composition, with the per-user folders under a temporary root.
        // The WPF dialog service, the window and the view model are the only registrations left out.
        var logAccessor = new LogFileAccessor(_temp.Combine("Logs", "application.log"));
        var redactor = new SensitiveDataRedactor();
        // The provider is built before the container exists and is added through AddProvider
        // below, so all logging goes to this log file through the redactor.
        var fileLogger = new FileLoggerProvider(logAccessor, redactor);
        // Diagnostics read the same log path as the logger, plus the report and crash folders
        // under the temporary root.
        var storageOptions = new DiagnosticStorageOptions(logAccessor.Path, [_temp.Combine("Reports")], _temp.Combine("Diagnostics", "Crashes"));
        var services = new ServiceCollection();
        services.AddSingleton(logAccessor);
        services.AddSingleton(redactor);
        services.AddSingleton(storageOptions);
        services.AddLogging(builder =>
        {
            // Clearing the default providers leaves the file logger as the only sink.
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(fileLogger);
        });
        var applicationVersion = new Version(1, 0, 0);
        // The trust store comes from the build output, and the same instance is used by the rule
        // package manager and registered as a singleton.
        var trustStore = UpdateTrustStore.Load(Path.Combine(AppContext.BaseDirectory, "UpdateTrust", "trusted-update-keys.json"));
        var updateRoot = _temp.Combine("Updates");
        var rulePackageManager = new RulePackageManager(Path.Combine(updateRoot, "Rules"), applicationVersion, trustStore);
        var ruleSelection = new TrustedRuleDirectoryResolver(rulePackageManager, Path.Combine(AppContext.BaseDirectory, "Rules")).Resolve();
        var updatePreferences = new UpdatePreferencesStore(Path.Combine(updateRoot, "preferences.json"));
        var productExperience = new ProductExperienceService(_temp.Combine("Experience", "preferences.json"));
        SupportMatrixSnapshot supportMatrix;
        try
        {
            supportMatrix = SupportMatrixService.Load(Path.Combine(AppContext.BaseDirectory, "Support", "support-matrix.json"), applicationVersion);
        }
        catch (InvalidDataException ex)
        {
            supportMatrix = SupportMatrixSnapshot.Unavailable("支持矩阵不可用：" + ex.Message);
        }
        services.AddSingleton(trustStore);
        services.AddSingleton(rulePackageManager);
        services.AddSingleton(ruleSelection);
        services.AddSingleton(updatePreferences);
        services.AddSingleton(productExperience);
        services.AddSingleton(supportMatrix);
        services.AddSingleton<UninstallProcessPreparationService>();
        services.AddSingleton<PendingConsumerActionService>();
        services.AddSingleton<WindowsRestartService>();
        // A factory is used so the container supplies the logger, while the directory and any
        // safety errors come from the rule selection resolved above.
        services.AddSingleton<IRuleProvider>(provider => new JsonRuleProvider(
            ruleSelection.DirectoryPath,
            provider.GetRequiredService<ILogger<JsonRuleProvider>>(),
            ruleSelection.SafetyErrors));
        services.AddSingleton<IAnalysisService, AnalysisService>();
        services.AddSingleton<IScanCoordinator, ScanCoordinator>();
        services.AddSingleton<IRepairTaskManager, RepairTaskManager>();
        services.AddSingleton<ResidualClassifier>();
        services.AddSingleton<ResidualPlanBuilder>();
        // Several types checked below are not registered directly in this method, for example
        // IFileQuarantineService and IReportService. Together with the reporting call, these
        // extension methods must supply them.
        services.AddSWCleanFixInfrastructure();
        services.AddSingleton<ResidualPlanFactory>();
        services.AddSingleton<RegistryResidualRootPlanBuilder>();
        services.AddSingleton<ResidualExecutionReportBuilder>();
        services.AddSingleton<IResidualExecutionOrchestrator, ResidualExecutionOrchestrator>();
        // Uninstall execution is enabled, and a plan older than 15 minutes is not accepted.
        services.AddSingleton(new UninstallExecutionOptions { Enabled = true, MaximumPlanAge = TimeSpan.FromMinutes(15) });
        services.AddSWCleanFixReporting();

        // ValidateOnBuild checks that every registration's constructor can be satisfied, and
        // ValidateScopes forbids resolving scoped services from the root provider.
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });

        Type[] mainViewModelDependencies =
        [
            typeof(IScanCoordinator), typeof(IReportService), typeof(IRuleProvider), typeof(IRepairTaskManager),
            typeof(RepairStorageOptions), typeof(RepairEvidenceInspector), typeof(IFileQuarantineService),
            typeof(IRegistryRollbackService), typeof(IUninstallPlanBuilder), typeof(IUninstallExecutionOrchestrator),
            typeof(ResidualPlanBuilder), typeof(ResidualPlanFactory), typeof(IResidualExecutionOrchestrator),
            typeof(IMsiExecutionOrchestrator), typeof(UpdatePreferencesStore), typeof(RuleDirectorySelection),
            typeof(DiagnosticExportService), typeof(DiagnosticCleanupService), typeof(ProductExperienceService),
            typeof(UninstallProcessPreparationService), typeof(ISystemScanner), typeof(PendingConsumerActionService),
            typeof(WindowsRestartService), typeof(SupportMatrixSnapshot), typeof(ILogger<StartupCompositionTests>),
            typeof(CrashDiagnosticWriter)
        ];
        // GetRequiredService throws when a type is missing, and NotNull also catches a factory
        // that returns null.
        Assert.All(mainViewModelDependencies, type => Assert.NotNull(provider.GetRequiredService(type)));
        Assert.True(provider.GetRequiredService<IRuleProvider>().IsHealthy);
        Assert.False(ruleSelection.UsesExternalPackage);
        Assert.False(supportMatrix.IsValid);
        // The shipped matrix is expected to be refused because not every release scenario has
        // passing evidence.
        Assert.Contains("发布场景未全部形成通过证据", supportMatrix.Status);
    }
}
