using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace CalvaNix.Core.Logging;

/// <summary>
/// Writes Debug and up to one file a day, <c>bugout-yyyyMMdd.log</c> in the log folder, every
/// line passed through <see cref="LogRedactor"/> so the diagnostics bundle can include the files as they are.
/// </summary>
public sealed class RedactingFileLoggerProvider : ILoggerProvider
{
    private readonly string _logDirectory;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new(StringComparer.Ordinal);

    public RedactingFileLoggerProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
    }

    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, name => new FileLogger(this, name));

    public void Dispose() => _loggers.Clear();

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {LogRedactor.Redact(message)}";
        if (exception is not null)
        {
            line += Environment.NewLine + "  " + LogRedactor.Redact(exception.ToString());
        }

        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_logDirectory);
                File.AppendAllText(Path.Combine(_logDirectory, $"bugout-{now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
                // A log line that cannot be written is dropped rather than failing what was logging it.
            }
        }
    }

    private sealed class FileLogger(RedactingFileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Debug && logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                owner.Write(category, logLevel, formatter(state, exception), exception);
            }
        }
    }
}
