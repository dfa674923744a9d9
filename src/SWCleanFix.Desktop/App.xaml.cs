/*
 * Builds the desktop app's service container at startup and then shows the main window. Before
 * building it, startup creates a file logger that passes through a redactor, sets the report and
 * crash-diagnostic folders, loads the update trust keys, resolves the rule directory and loads the
 * support matrix. If the support matrix fails to load, an "unavailable" snapshot is used instead.
 * The provider is built with validation, and one crash writer is attached to three
 * unhandled-exception sources. The main window is shown, a pending consumer action is resumed, and
 * OnExit disposes the container.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SWCleanFix.Core.Analysis;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Core.Models;
using SWCleanFix.Core.Repair;
using SWCleanFix.Core.Residual;
using SWCleanFix.Core.Scan;
using SWCleanFix.Reporting;
using SWCleanFix.Reporting.Diagnostics;
using SWCleanFix.Reporting.Logs;
using SWCleanFix.Desktop.Services;
using SWCleanFix.Desktop.ViewModels;
using SWCleanFix.Rules;
using SWCleanFix.Updater;
using SWCleanFix.Infrastructure;

namespace SWCleanFix.Desktop;
public partial class App : Application
{
    private ServiceProvider? _services;
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // These objects are created before the container so that one instance serves both the file
        // logger provider and the registered singletons. The storage options reuse the log
        // accessor's resolved path.
        var logAccessor = new LogFileAccessor(ResolveLogPath());
        var redactor = new SensitiveDataRedactor();
        var fileLogger = new FileLoggerProvider(logAccessor, redactor);
        // Reports have two candidate folders, common application data first and then local
        // application data. Crash records go only under local application data.
        var storageOptions = new DiagnosticStorageOptions(
            logAccessor.Path,
            new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SWCleanFix", "Reports"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWCleanFix", "Reports")
            },
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWCleanFix", "Diagnostics", "Crashes"));
        var services = new ServiceCollection();
        services.AddSingleton(logAccessor);
        services.AddSingleton(redactor);
        services.AddSingleton(storageOptions);
        services.AddLogging(builder =>
        {
            // Clearing providers leaves the file logger as the only output, and it gets messages
            // at Information level and above.
            builder.ClearProviders();
            builder.SetMinimumLevel(LogLevel.Information);
            builder.AddProvider(fileLogger);
        });
        // If the assembly has no version, 1.0.0 is used. This version feeds rule package handling,
        // the support matrix load and the crash records.
        var applicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        var trustStore = UpdateTrustStore.Load(Path.Combine(AppContext.BaseDirectory, "UpdateTrust", "trusted-update-keys.json"));
        var updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWCleanFix", "Updates");
        var rulePackageManager = new RulePackageManager(Path.Combine(updateRoot, "Rules"), applicationVersion, trustStore);
        // The rule directory is resolved once here. Its path and safety errors are captured by the
        // JsonRuleProvider factory below.
        var ruleSelection = new TrustedRuleDirectoryResolver(rulePackageManager, Path.Combine(AppContext.BaseDirectory, "Rules")).Resolve();
        var updatePreferences = new UpdatePreferencesStore(Path.Combine(updateRoot, "preferences.json"));
        var productExperience = new ProductExperienceService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWCleanFix", "Experience", "preferences.json"));
        SupportMatrixSnapshot supportMatrix;
        // Only the four exception types in the filter are caught. Any other exception from Load
        // propagates out of OnStartup.
        try
        {
            supportMatrix = SupportMatrixService.Load(Path.Combine(AppContext.BaseDirectory, "Support", "support-matrix.json"), applicationVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            supportMatrix = SupportMatrixSnapshot.Unavailable("支持矩阵不可用：" + ex.Message);
        }
        services.AddSingleton(trustStore);
        services.AddSingleton(rulePackageManager);
        services.AddSingleton(ruleSelection);
        services.AddSingleton(updatePreferences);
        services.AddSingleton(productExperience);
        services.AddSingleton(supportMatrix);
        services.AddSingleton<IConsumerDialogService, ConsumerDialogService>();
        services.AddSingleton<UninstallProcessPreparationService>();
        services.AddSingleton<PendingConsumerActionService>();
        services.AddSingleton<WindowsRestartService>();
        // A factory is needed because the provider's logger has to come from the container while
        // the directory and errors come from the startup selection.
        services.AddSingleton<IRuleProvider>(provider => new JsonRuleProvider(
            ruleSelection.DirectoryPath,
            provider.GetRequiredService<ILogger<JsonRuleProvider>>(),
            ruleSelection.SafetyErrors));
        services.AddSingleton<IAnalysisService, AnalysisService>();
        services.AddSingleton<IScanCoordinator, ScanCoordinator>();
        services.AddSingleton<IRepairTaskManager, RepairTaskManager>();
        services.AddSingleton<ResidualClassifier>();
        services.AddSingleton<ResidualPlanBuilder>();
        services.AddSWCleanFixInfrastructure();
        services.AddSingleton<ResidualPlanFactory>();
        services.AddSingleton<RegistryResidualRootPlanBuilder>();
        services.AddSingleton<ResidualExecutionReportBuilder>();
        services.AddSingleton<IResidualExecutionOrchestrator, SWCleanFix.Infrastructure.Repair.ResidualExecutionOrchestrator>();
        services.AddSingleton(new UninstallExecutionOptions { Enabled = true, MaximumPlanAge = TimeSpan.FromMinutes(15) });
        services.AddSWCleanFixReporting();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<MainWindow>();
        // ValidateOnBuild checks every registration when the provider is built, so a missing
        // dependency fails here rather than on first use. ValidateScopes rejects resolving scoped
        // services from the root.
        _services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
        // The crash writer is resolved once and captured by all three handlers below.
        var crashWriter = _services.GetRequiredService<CrashDiagnosticWriter>();
        var applicationVersionText = applicationVersion.ToString(3);
        DispatcherUnhandledException += (_, args) =>
        {
            crashWriter.Write(args.Exception, "WPF Dispatcher", applicationVersionText);
            _services.GetRequiredService<ILogger<App>>().LogCritical(args.Exception, "Unhandled UI exception");
            MessageBox.Show("界面发生未处理错误。已在本机生成脱敏崩溃记录；不会自动上传。\n\n" + redactor.Redact(args.Exception.Message), "SWCleanFix", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops WPF from ending the process, so the app keeps
            // running after the message box.
            args.Handled = true;
        };
        // An exception object that is not an Exception is not recorded here.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => { if (args.ExceptionObject is Exception ex) crashWriter.Write(ex, "AppDomain", applicationVersionText); };
        // SetObserved marks the task exception as observed after it is written, so it is not
        // escalated further.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) => { crashWriter.Write(args.Exception, "Unobserved Task", applicationVersionText); args.SetObserved(); };
        // MainWindow's constructor takes MainViewModel, so both are created here. Because both are
        // singletons, the next line gets the same view model instance the window holds.
        var window = _services.GetRequiredService<MainWindow>();
        var viewModel = _services.GetRequiredService<MainViewModel>();
        MainWindow = window;
        window.Show();
        // This call is not awaited, so OnStartup returns while the pending action resumes.
        viewModel.ResumePendingConsumerActionAsync();
    }
    /// <summary>
    /// Disposing the provider disposes the disposable singletons it created itself.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { _services?.Dispose(); base.OnExit(e); }
    /// <summary>
    /// The two data folders are passed as candidate roots, along with a log file path in the
    /// application's base directory.
    /// </summary>
    private static string ResolveLogPath() => LogPathResolver.Resolve(new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
    }, Path.Combine(AppContext.BaseDirectory, "application.log"));
}
