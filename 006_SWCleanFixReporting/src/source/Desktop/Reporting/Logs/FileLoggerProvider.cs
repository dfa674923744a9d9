#region Using Directives
using Microsoft.Extensions.Logging;
using SWCleanFix.Reporting.Diagnostics;
#endregion

namespace SWCleanFix.Reporting.Logs;

public sealed class LogFileAccessor
{
    public LogFileAccessor(string path) => Path = path;

    public string Path { get; }
}

public sealed partial class FileLoggerProvider : ILoggerProvider
{
    private readonly LogFileAccessor _accessor;
    private readonly object _gate = new();
    private readonly SensitiveDataRedactor _redactor;
    private bool _disposed;

    public FileLoggerProvider(
        LogFileAccessor accessor,
        SensitiveDataRedactor? redactor = null)
    {
        _accessor = accessor;
        _redactor = redactor ?? new SensitiveDataRedactor();
    }

    public ILogger CreateLogger(string categoryName) =>
        new FileLogger(
            categoryName,
            _accessor.Path,
            _gate,
            () => _disposed,
            _redactor);

    public void Dispose() => _disposed = true;

    private sealed partial class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly string _path;
        private readonly object _gate;
        private readonly System.Func<bool> _isDisposed;
        private readonly SensitiveDataRedactor _redactor;

        public FileLogger(
            string category,
            string path,
            object gate,
            System.Func<bool> isDisposed,
            SensitiveDataRedactor redactor)
        {
            _category = category;
            _path = path;
            _gate = gate;
            _isDisposed = isDisposed;
            _redactor = redactor;
        }

        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
    }
}
