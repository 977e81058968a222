/*
 * Adapts Microsoft.Extensions.Logging calls to the static LogProxy: each logger carries only its
 * category name, and its enabled checks and writes go through LogProxy with the level converted by
 * a numeric cast. The None level is filtered out before any LogProxy call. Scopes made of
 * key/value pairs are pushed onto LogContext.
 */
using Microsoft.Extensions.Logging;

namespace Lorsalin.Diagnostics.LogHandler;

public sealed class LogProxyLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// A new logger is built on each call and none are cached.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new LogProxyLogger(categoryName);

    public void Dispose()
    {
    }

    private sealed class LogProxyLogger : ILogger
    {
        private readonly string _category;

        public LogProxyLogger(string category)
        {
            _category = category;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            if (logLevel == Microsoft.Extensions.Logging.LogLevel.None)
            {
                return false;
            }

            return LogProxy.IsEnabled(ToHandlerLevel(logLevel), _category);
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            if (state is IEnumerable<KeyValuePair<string, object?>> enumerable)
            {
                var dict = new Dictionary<string, object>();
                foreach (var kv in enumerable)
                {
                    // A repeated key overwrites the earlier value, and null values are stored as
                    // they are.
                    dict[kv.Key] = kv.Value!;
                }

                // An empty or non-pair scope pushes nothing and returns the shared no-op scope.
                if (dict.Count > 0)
                {
                    return LogContext.Push(dict);
                }
            }

            return NullScope.Instance;
        }

        public void Log<TState>(
            Microsoft.Extensions.Logging.LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (logLevel == Microsoft.Extensions.Logging.LogLevel.None)
            {
                return;
            }

            var handlerLevel = ToHandlerLevel(logLevel);
            // Without a formatter, the state's ToString is used, or an empty string if the state
            // is null.
            var message = formatter is null ? state?.ToString() ?? string.Empty : formatter(state, exception);

            if (exception is not null)
            {
                LogProxy.Log(_category, handlerLevel, exception, message, null);
            }
            else
            {
                LogProxy.Log(_category, handlerLevel, message, null);
            }
        }

        /// <summary>
        /// This relies on both enums sharing numeric values: Microsoft's Warning (3) becomes
        /// handler level 3.
        /// </summary>
        private static Lorsalin.Diagnostics.LogHandler.LogLevel ToHandlerLevel(Microsoft.Extensions.Logging.LogLevel level) =>
            (Lorsalin.Diagnostics.LogHandler.LogLevel)level;

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();

            public void Dispose()
            {
            }
        }
    }
}
