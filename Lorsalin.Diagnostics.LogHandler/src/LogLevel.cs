namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Log severity. The numeric values equal <c>Microsoft.Extensions.Logging.LogLevel</c>'s, so
/// <see cref="LogProxyLoggerProvider"/> maps between the two with a cast.
/// </summary>
public enum LogLevel
{
    Trace = 0,
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4,
    Critical = 5,
    None = 6,
}
