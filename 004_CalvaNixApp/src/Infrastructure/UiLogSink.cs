using CalvaNix.App.ViewModels;
using CalvaNix.Core.Logging;
using Microsoft.Extensions.Logging;

namespace CalvaNix.App.Infrastructure;

/// <summary>
/// An <see cref="ILoggerProvider"/> that forwards information and above into
/// <see cref="LogViewModel"/> for the in-app log screen. Every message, and the message of any
/// exception, is passed through <see cref="LogRedactor"/> on the way.
/// </summary>
public sealed class UiLogSink(LogViewModel target) : ILoggerProvider
{
    /// <summary>
    /// Each logger gets its own trimmed category but writes into the same view model.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new SinkLogger(categoryName, target);

    public void Dispose()
    {
        // Nothing to release.
    }

    // The source shown is the class name only, without its namespace.
    private sealed class SinkLogger(string category, LogViewModel target) : ILogger
    {
        /// <summary>
        /// A category with no dot is kept whole; "A.B.Worker" shows as "Worker".
        /// </summary>
        private readonly string _category =
            category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category;

        /// <summary>
        /// Scopes are not supported, so scope data never reaches the screen.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Debug and Trace are dropped here as well, because a caller may call Log without
            // checking IsEnabled.
            if (!IsEnabled(logLevel))
                return;

            var message = LogRedactor.Redact(formatter(state, exception));
            if (exception != null)
                message += " — " + LogRedactor.Redact(exception.Message);

            target.Append(logLevel, _category, message);
        }
    }
}
