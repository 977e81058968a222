namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// One log entry as the pipeline hands it to every <see cref="ILogSink"/>.
/// </summary>
/// <param name="Context">The <see cref="LogContext"/> values pushed when the record was made, merged with the call's own data.</param>
public sealed record LogRecord(
    DateTimeOffset TimestampUtc,
    string Category,
    LogLevel Level,
    string? Message,
    Exception? Exception,
    IReadOnlyDictionary<string, object?>? Context);
