/*
 * Tests report generation, logging, crash records, diagnostic export and cleanup against files in
 * a temp directory, checking above all that sensitive values never reach disk. Options gives the
 * crash and export tests one shared layout of log file, report root and crash folder. The export
 * test seeds one file of each kind and then checks what the preview counts, what the archive holds
 * and what cleanup deletes.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SWCleanFix.Core.Enums;
using SWCleanFix.Core.Models;
using SWCleanFix.Reporting.Diagnostics;
using SWCleanFix.Reporting.Json;
using SWCleanFix.Reporting.Logs;

namespace SWCleanFix.Tests.Reporting;

public sealed class ReportingTests : IDisposable
{
    private readonly TempDirectory _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ScanReportHoldsProductsAndIssuesAndRedactsSensitiveRegistryValues()
    {
        var logPath = _temp.Combine("Logs", "application.log");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        File.WriteAllText(logPath, "scan started");
        // The scan holds one registry value under the license key, which must be redacted, and one
        // ordinary setting, which must survive.
        var scan = new ScanResult
        {
            ScanId = "20260101-120000-ABCD",
            Products = [new InstalledProduct { DisplayName = "SOLIDWORKS 2020 SP05", State = ProductState.Installed }],
            Issues = [new IssueItem { Category = IssueCategory.FileSystemResidue, Name = @"C:\ProgramData\SOLIDWORKS\SOLIDWORKS 2019" }],
            RegistryItems =
            [
                new RegistryItem { Hive = "HKCU", KeyPath = @"Software\SolidWorks\Licenses\Serial Numbers", ValueName = "SolidWorks", ValueType = "String", ValueData = "9000-0000-1111-2222" },
                new RegistryItem { Hive = "HKCU", KeyPath = @"Software\SolidWorks\SOLIDWORKS 2020\General", ValueName = "Units", ValueType = "String", ValueData = "millimeter" }
            ]
        };
        // The accessor points at the application log, which the service copies into the report
        // set.
        var service = new JsonHtmlReportService(new LogFileAccessor(logPath), NullLogger<JsonHtmlReportService>.Instance);

        var artifacts = await service.GenerateAsync(scan, _temp.Combine("Reports"), CancellationToken.None);

        // Each report set goes into a folder named after the scan id under the given root.
        Assert.Equal(_temp.Combine("Reports", scan.ScanId), artifacts.DirectoryPath);
        var json = File.ReadAllText(artifacts.JsonPath);
        var html = File.ReadAllText(artifacts.HtmlPath);
        Assert.Contains("SOLIDWORKS 2020 SP05", json);
        Assert.Contains("FileSystemResidue", json);
        Assert.Contains("SOLIDWORKS 2020 SP05", html);
        Assert.Contains("SOLIDWORKS 2019", html);
        // Redaction must hold in both the JSON and the HTML output, while the harmless value
        // remains.
        foreach (var text in new[] { json, html })
        {
            Assert.DoesNotContain("9000-0000-1111-2222", text);
            Assert.Contains("[REDACTED]", text);
            Assert.Contains("millimeter", text);
        }
        // The log is copied unchanged.
        Assert.Equal("scan started", File.ReadAllText(artifacts.LogPath));
    }

    [Fact]
    public void FileLoggerWritesRedactedEntriesAndNothingBelowInformationOrAfterDispose()
    {
        var logPath = _temp.Combine("application.log");
        var provider = new FileLoggerProvider(new LogFileAccessor(logPath));
        var logger = provider.CreateLogger("Scan");

        // The expected output keeps the word password and replaces both the email and the value
        // after the equals sign.
        logger.LogInformation("Contact someone@example.com with password=hunter2");
        // Debug is below Information and must not be written.
        logger.LogDebug("debug detail");
        logger.LogError(new InvalidOperationException("boom"), "Module failed");
        provider.Dispose();
        // Anything logged after the provider is disposed must be dropped.
        logger.LogWarning("after dispose");

        var text = File.ReadAllText(logPath);
        Assert.Contains("[Information] Scan: Contact [REDACTED-EMAIL] with password[REDACTED]", text);
        Assert.DoesNotContain("hunter2", text);
        Assert.Contains("[Error] Scan: Module failed", text);
        Assert.Contains("System.InvalidOperationException: boom", text);
        Assert.DoesNotContain("debug detail", text);
        Assert.DoesNotContain("after dispose", text);
    }

    [Fact]
    public void CrashDiagnosticWriterWritesARedactedRecord()
    {
        var writer = new CrashDiagnosticWriter(Options(), new SensitiveDataRedactor(), NullLogger<CrashDiagnosticWriter>.Instance);

        // The exception message carries a token and an email; neither may appear in the written
        // file, which goes into the crash directory.
        var file = writer.Write(new InvalidOperationException("token=abc123 for admin@example.com"), "WPF Dispatcher", "1.0.0");

        Assert.NotNull(file);
        Assert.Equal(_temp.Combine("Crashes"), Path.GetDirectoryName(file));
        var text = File.ReadAllText(file);
        Assert.Contains("System.InvalidOperationException", text);
        Assert.DoesNotContain("abc123", text);
        Assert.DoesNotContain("admin@example.com", text);
    }

    [Fact]
    public void DiagnosticsPreviewExportOnlySelectedKindsRedactedAndCleanupClearsThem()
    {
        var options = Options();
        // Seed one log, one report and one crash file, each holding text the redactor should
        // remove.
        Directory.CreateDirectory(Path.GetDirectoryName(options.LogFilePath)!);
        File.WriteAllText(options.LogFilePath, "password=hunter2");
        Directory.CreateDirectory(Path.Combine(options.ReportRoots[0], "scan-1"));
        File.WriteAllText(Path.Combine(options.ReportRoots[0], "scan-1", "scan-report.json"), "{\"user\":\"someone@example.com\"}");
        Directory.CreateDirectory(options.CrashDirectory);
        File.WriteAllText(Path.Combine(options.CrashDirectory, "CRASH-1.json"), "{}");
        var export = new DiagnosticExportService(options, new SensitiveDataRedactor());

        // The selection takes logs and reports but not crashes, as the preview counts 1, 1, 0
        // confirm.
        var preview = export.Preview(new DiagnosticExportSelection(true, true, false));
        var result = export.Export(_temp.Combine("out", "bundle.zip"), new DiagnosticExportSelection(true, true, false));

        Assert.Equal((1, 1, 0), (preview.LogFileCount, preview.ReportFileCount, preview.CrashFileCount));
        using (var zip = ZipFile.OpenRead(result.ArchivePath))
        {
            // The archive holds the log, a manifest and the report under root-1, the first report
            // root. Sorting removes any dependence on entry order.
            Assert.Equal(["logs/application.log", "manifest.json", "reports/root-1/scan-1/scan-report.json"],
                zip.Entries.Select(entry => entry.FullName).Order().ToArray());
            // Every entry is read, the manifest included, and none may contain the seeded secrets.
            var texts = zip.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()).ToArray();
            Assert.DoesNotContain(texts, text => text.Contains("hunter2") || text.Contains("someone@example.com"));
        }
        // An empty selection is refused, and so is a blank archive path.
        Assert.Throws<InvalidOperationException>(() => export.Export(_temp.Combine("out", "none.zip"), new DiagnosticExportSelection(false, false, false)));
        Assert.Throws<ArgumentException>(() => export.Export(" ", new DiagnosticExportSelection(true, true, true)));

        var cleanup = new DiagnosticCleanupService(options).Clear();

        // Three files deleted: the log, the report and the crash record. The archive lies outside
        // those locations and remains.
        Assert.Equal((3, 0), (cleanup.DeletedFiles, cleanup.FailedFiles));
        Assert.False(File.Exists(options.LogFilePath));
        Assert.Empty(Directory.GetFiles(options.CrashDirectory));
        Assert.True(File.Exists(result.ArchivePath));
    }

    /// <summary>
    /// Log file, a single report root and the crash folder, all under the temp directory.
    /// </summary>
    private DiagnosticStorageOptions Options() =>
        new(_temp.Combine("Logs", "application.log"), [_temp.Combine("Reports")], _temp.Combine("Crashes"));
}
