/*
 * Registers the reporting services as singletons and returns the same collection so registration
 * calls can be chained.
 */
#region Using Directives
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SWCleanFix.Core.Interfaces;
using SWCleanFix.Reporting.Diagnostics;
using SWCleanFix.Reporting.Json;
#endregion

namespace SWCleanFix.Reporting;

public static class DependencyInjection
{
    public static IServiceCollection AddSWCleanFixReporting(
        this IServiceCollection services)
    {
        // TryAddSingleton keeps any redactor registered earlier, while the other four use
        // AddSingleton and add a further registration even when one exists.
        services.TryAddSingleton<SensitiveDataRedactor>();
        services.AddSingleton<IReportService, JsonHtmlReportService>();
        services.AddSingleton<CrashDiagnosticWriter>();
        services.AddSingleton<DiagnosticExportService>();
        services.AddSingleton<DiagnosticCleanupService>();
        return services;
    }
}
