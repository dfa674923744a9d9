/*
 * Persists an unhandled exception as an indented JSON record in the configured crash directory and
 * returns the written file's path. The source, message, stack trace and inner exception text pass
 * through the redactor before they are stored. If creating the directory or writing the file
 * throws an I/O, access or argument exception, the failure is logged and null is returned, so the
 * caller still holds the original exception.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace SWCleanFix.Reporting.Diagnostics;

/// <summary>
/// 把未处理异常写入本地 JSON 诊断文件。只涉及诊断目录，
/// 写入失败也不会掩盖原始异常。
/// </summary>
public sealed class CrashDiagnosticWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly DiagnosticStorageOptions _options;
    private readonly SensitiveDataRedactor _redactor;
    private readonly ILogger<CrashDiagnosticWriter> _logger;

    public CrashDiagnosticWriter(
        DiagnosticStorageOptions options, SensitiveDataRedactor redactor, ILogger<CrashDiagnosticWriter> logger)
    {
        _options = options;
        _redactor = redactor;
        _logger = logger;
    }

    public string? Write(Exception exception, string source, string applicationVersion)
    {
        try
        {
            Directory.CreateDirectory(_options.CrashDirectory);
            // A UTC timestamp to the millisecond is followed by a dashless GUID, so two crashes in
            // the same millisecond still get distinct ids; the id also names the file.
            string id = $"CRASH-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}";
            var record = new CrashDiagnosticRecord
            {
                CrashId = id,
                OccurredAt = DateTimeOffset.Now,
                Source = _redactor.Redact(source),
                ApplicationVersion = applicationVersion,
                ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
                Message = _redactor.Redact(exception.Message),
                StackTrace = _redactor.Redact(exception.StackTrace),
                InnerException = _redactor.Redact(exception.InnerException?.ToString())
            };
            string file = Path.Combine(_options.CrashDirectory, id + ".json");
            File.WriteAllText(file, JsonSerializer.Serialize(record, JsonOptions));
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogError(ex, "Could not persist local crash diagnostic from {CrashSource}", source);
            return null;
        }
    }
}
