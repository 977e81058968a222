namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Static entry point for code that has no DI container at hand. Forwards to the registered
/// <see cref="ILogHandler"/>; before registration every call is a no-op.
/// </summary>
public static class LogProxy
{
    private static volatile ILogHandler? _handler;

    public static bool IsRegistered => _handler is not null;

    public static void Register(ILogHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _handler = handler;
    }

    public static bool IsEnabled(LogLevel level, string category)
        => _handler?.IsEnabled(level, category) ?? false;

    public static void Log(string category, LogLevel level, string? message, IReadOnlyDictionary<string, object?>? data)
        => _handler?.Log(category, level, null, message, data);

    public static void Log(string category, LogLevel level, Exception? exception, string? message, IReadOnlyDictionary<string, object?>? data)
        => _handler?.Log(category, level, exception, message, data);

    public static void Flush()
        => _handler?.Flush();
}
