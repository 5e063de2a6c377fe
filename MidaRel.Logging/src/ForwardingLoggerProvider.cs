/*
 * Bridges Microsoft.Extensions.Logging into the static Serilog logger held in Logger.Log. The
 * provider hands out one forwarding logger per category. Each logger maps the level, checks it
 * against Logger.Log, formats the message and writes it with Category and EventId context
 * properties. Logger.Log is read on every call, so forwarded output follows whichever logger
 * Logger.Initialize installed last.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace MidaRel.Logging;

/// <summary>
/// Forwards Microsoft.Extensions.Logging output into Serilog (MidaRel.Logging.Logger.Log).
/// </summary>
public sealed class ForwardingLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ForwardingLogger(categoryName);

    public void Dispose() { }

    private sealed class ForwardingLogger : ILogger
    {
        private readonly string _category;

        public ForwardingLogger(string category) => _category = category;

        /// <summary>
        /// Scopes are not tracked: every BeginScope gets the same shared no-op disposable, so scope
        /// state never reaches Serilog.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel)
        {
            var mapped = Map(logLevel);
            return Logger.Log.IsEnabled(mapped);
        }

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

            var mapped = Map(logLevel);
            var message = formatter is null ? state?.ToString() ?? string.Empty : formatter(state, exception);

            // The formatted text is passed as the value of a single {Message} property, so braces
            // inside it are not parsed as a Serilog template. With no formatter, the state's own
            // ToString is used, and a null state gives an empty message.
            Logger.Log
                .ForContext("Category", _category)
                .ForContext("EventId", eventId.Id)
                .Write(mapped, exception, "{Message}", message);
        }

        /// <summary>
        /// Critical becomes Fatal and Trace becomes Verbose; None and any unlisted value fall back
        /// to Information.
        /// </summary>
        private static Serilog.Events.LogEventLevel Map(LogLevel level) => level switch
        {
            LogLevel.Trace => Serilog.Events.LogEventLevel.Verbose,
            LogLevel.Debug => Serilog.Events.LogEventLevel.Debug,
            LogLevel.Information => Serilog.Events.LogEventLevel.Information,
            LogLevel.Warning => Serilog.Events.LogEventLevel.Warning,
            LogLevel.Error => Serilog.Events.LogEventLevel.Error,
            LogLevel.Critical => Serilog.Events.LogEventLevel.Fatal,
            _ => Serilog.Events.LogEventLevel.Information,
        };

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose() { }
        }
    }
}
