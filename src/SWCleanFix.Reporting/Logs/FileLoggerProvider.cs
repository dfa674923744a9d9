/*
 * Provides loggers that append each entry as redacted text lines to a single file. Every logger
 * shares the provider's path, lock object and redactor, plus a callback that reads the provider's
 * disposed flag. Writes from all categories are therefore serialised within the process and are
 * skipped once the provider is disposed. Entries below Information are dropped, and IO or access
 * failures during a write are swallowed.
 */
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
    /// <summary>
    /// One lock object is shared by all loggers from this provider, so concurrent appends do not
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    private readonly SensitiveDataRedactor _redactor;
    private bool _disposed;

    public FileLoggerProvider(
        LogFileAccessor accessor,
        SensitiveDataRedactor? redactor = null)
    {
        _accessor = accessor;
        // Without a supplied redactor, each provider builds its own instance.
        _redactor = redactor ?? new SensitiveDataRedactor();
    }

    public ILogger CreateLogger(string categoryName) =>
        new FileLogger(
            categoryName,
            _accessor.Path,
            _gate,
            () => _disposed,
            _redactor);

    /// <summary>
    /// Dispose only sets the flag; each write opens and closes the file itself, so no file handle
    /// is held here.
    /// </summary>
    public void Dispose() => _disposed = true;

    private sealed partial class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly string _path;
        private readonly object _gate;
        /// <summary>
        /// The flag is read through a delegate, so loggers created earlier still see a later
        /// Dispose.
        /// </summary>
        private readonly Func<bool> _isDisposed;
        private readonly SensitiveDataRedactor _redactor;

        public FileLogger(
            string category,
            string path,
            object gate,
            Func<bool> isDisposed,
            SensitiveDataRedactor redactor)
        {
            _category = category;
            _path = path;
            _gate = gate;
            _isDisposed = isDisposed;
            _redactor = redactor;
        }

        /// <summary>
        /// Scopes are not supported, so state passed here is ignored.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // Local time with its UTC offset, then level, category and the formatter's text.
            var entry = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{logLevel}] {_category}: {formatter(state, exception)}";
            if (exception is not null)
            {
                // The exception's text follows on a new line, so one entry can span several lines.
                entry += Environment.NewLine + exception;
            }

            lock (_gate)
            {
                // The flag is checked under the lock, so a write that sees it set is skipped.
                if (_isDisposed())
                {
                    return;
                }

                try
                {
                    // Redaction covers the whole entry, exception text included.
                    File.AppendAllText(_path, _redactor.Redact(entry) + Environment.NewLine);
                }
                catch (Exception writeException) when (
                    writeException is IOException || writeException is UnauthorizedAccessException)
                {
                    // 日志写入失败不能中断扫描、修复或界面操作。
                }
            }
        }
    }
}
