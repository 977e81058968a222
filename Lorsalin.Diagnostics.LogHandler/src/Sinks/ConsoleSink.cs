using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>
/// A development-oriented log sink that writes one line per record to standard output.
/// Its configuration is bound from the Console sink section referenced by
/// <see cref="LogHandlerOptions.Sinks"/>; absent configuration disables the sink.
/// Intended for tests and local development, rather than for production aggregation.
/// </summary>
public sealed class ConsoleSink : ILogSink
{
    /// <summary>
    /// Falls back to a default options instance so the sink stays constructible when no Console
    /// section is bound; IsEnabled then reports whatever that default says.
    /// </summary>
    private readonly ConsoleSinkOptions _options;

    public ConsoleSink(IOptions<LogHandlerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Value?.Sinks?.Console ?? new ConsoleSinkOptions();
    }

    public string Name
        => "Console";

    public bool IsEnabled
        => _options.Enabled;

    public Task WriteAsync(
        IReadOnlyList<LogRecord> batch,
        CancellationToken cancellationToken = default)
    {
        foreach (LogRecord r in batch)
        {
            // Each record is guarded separately so one failed write to stdout drops only that
            // line, not the rest of the batch.
            try
            {
                // The exception contributes only its message, never its stack trace, to keep each
                // record on one line.
                string line = $"{r.TimestampUtc.UtcDateTime:HH:mm:ss.fff} [{r.Category}] {r.Level}: {r.Message}{(r.Exception is { } e ? " :: " + e.Message : "")}";
                Console.Out.WriteLine(line);
            }
            catch
            {
            }
        }
        return Task.CompletedTask;
    }

    public void Flush()
    {
        try
        {
            Console.Out.Flush();
        }
        catch
        {
        }
    }

    public ValueTask DisposeAsync()
        => ValueTask.CompletedTask;
}
