/*
 * Appends log entries at or above a minimum level, Warning unless given, to one UTF-8 file, one
 * timestamped entry each. Every logger it creates writes through the provider's shared lock, so
 * entries from different categories in this process are appended one whole entry at a time.
 */
using Microsoft.Extensions.Logging;

namespace TeldaRex.App.Services;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly object _lock = new();

    public FileLoggerProvider(string path, LogLevel minimum = LogLevel.Warning)
    {
        _path = path;
        Minimum = minimum;
    }

    public LogLevel Minimum { get; }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Nothing to release here: each write opens and closes the file itself.
    /// </summary>
    public void Dispose() { }

    // Best-effort, never throws: a failed write must not take the app down with it.
    private void Write(string line)
    {
        try
        {
            lock (_lock)
                File.AppendAllText(_path, line + Environment.NewLine, System.Text.Encoding.UTF8);
        }
        catch { }
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, so scope state never reaches the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= owner.Minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = new System.Text.StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
                .Append(' ').Append(logLevel).Append(' ').Append(category).Append(": ")
                .Append(formatter(state, exception));
            // The exception, stack trace included, goes on the lines after the entry's header
            // line.
            if (exception is not null)
                line.AppendLine().Append(exception);
            owner.Write(line.ToString());
        }
    }
}
