/*
 * Turns Trace and Debug output into LogProxy records. Write fragments build up in a shared buffer
 * until WriteLine completes the line, which is logged at Information. Fail logs at Error, and
 * trace events map their event type to a level, with formatted events formatted first. Install
 * adds a single instance to the listener list.
 */
using System.Diagnostics;
using System.Text;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Routes <see cref="Trace"/> and <see cref="Debug"/> output (they share one listener list) into
/// <see cref="LogProxy"/> under the category "Trace".
/// </summary>
public sealed class LogProxyTraceListener : TraceListener
{
    private const string Category = "Trace";
    /// <summary>
    /// This is 0 until Install first runs and 1 afterwards. Interlocked.Exchange lets only the
    /// first of several concurrent callers see 0 and add the listener.
    /// </summary>
    private static int _installed;
    private readonly StringBuilder _pending = new();

    /// <summary>Adds the listener once per process; later calls do nothing.</summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 0)
        {
            Trace.Listeners.Add(new LogProxyTraceListener());
        }
    }

    public override void Write(string? message)
    {
        lock (_pending) _pending.Append(message);
    }

    public override void WriteLine(string? message)
    {
        string line;
        lock (_pending)
        {
            // Clearing under the same lock means a concurrent Write lands either in this line or
            // in the next one, never in both.
            line = _pending.Append(message).ToString();
            _pending.Clear();
        }
        LogProxy.Log(Category, LogLevel.Information, line, null);
    }

    public override void Fail(string? message, string? detailMessage)
        => LogProxy.Log(Category, LogLevel.Error, detailMessage is null ? message : $"{message} {detailMessage}", null);

    /// <summary>
    /// Verbose maps to Debug, while Information and every unlisted type map to Information.
    /// </summary>
    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? message)
        => LogProxy.Log(Category, eventType switch
        {
            TraceEventType.Critical => LogLevel.Critical,
            TraceEventType.Error => LogLevel.Error,
            TraceEventType.Warning => LogLevel.Warning,
            TraceEventType.Verbose => LogLevel.Debug,
            _ => LogLevel.Information,
        }, message, null);

    public override void TraceEvent(TraceEventCache? eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
        => TraceEvent(eventCache, source, eventType, id, args is { Length: > 0 } && format is not null ? string.Format(format, args) : format);
}
