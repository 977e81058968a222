using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// The <see cref="ILogHandler"/> of a host: filters by level, holds records in a bounded buffer and
/// writes them in batches to every enabled <see cref="ILogSink"/>.
/// </summary>
public sealed class LogPipeline : ILogHandler
{
    private readonly IOptionsMonitor<LogHandlerOptions> _options;
    private readonly IReadOnlyList<ILogSink> _sinks;
    private readonly LinkedList<LogRecord> _buffer = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public LogPipeline(IOptionsMonitor<LogHandlerOptions> options, IEnumerable<ILogSink> sinks)
    {
        _options = options;
        _sinks = sinks.ToArray();
    }

    public IReadOnlyList<ILogSink> Sinks => _sinks;

    public VerbosityElevation? VerbosityElevation
    {
        get
        {
            var o = _options.CurrentValue;
            return o.ElevatedUntilUtc is null && o.BaselineMinLevel is null
                ? null
                : new VerbosityElevation(o.ElevatedUntilUtc, o.BaselineMinLevel ?? default,
                    o.BaselineCategories ?? new Dictionary<string, string>());
        }
    }

    public bool IsEnabled(LogLevel level, string category)
    {
        var o = _options.CurrentValue;
        return o.Enabled && level != LogLevel.None && level >= o.ResolveMin(category);
    }

    public void Log(string category, LogLevel level, Exception? exception, string? message, IReadOnlyDictionary<string, object?>? data)
    {
        if (!IsEnabled(level, category)) return;

        var context = LogContext.Snapshot();
        if (data is { Count: > 0 })
        {
            context ??= new Dictionary<string, object?>();
            foreach (var kv in data) context[kv.Key] = kv.Value;
        }

        var o = _options.CurrentValue;
        Enqueue(new LogRecord(DateTimeOffset.UtcNow, category, level, message, exception, context), o);
        if (level >= o.FlushOnLevel) Flush();
    }

    /// <summary>
    /// A full buffer drops its oldest record below <see cref="LogHandlerOptions.GuaranteedLevel"/>
    /// ("DropOldest"); with any other policy, or nothing droppable, the new record is dropped unless
    /// it is guaranteed itself.
    /// </summary>
    private void Enqueue(LogRecord record, LogHandlerOptions o)
    {
        lock (_buffer)
        {
            if (_buffer.Count >= Math.Max(1, o.BufferCapacity))
            {
                var victim = string.Equals(o.DropPolicy, "DropOldest", StringComparison.OrdinalIgnoreCase)
                    ? FirstDroppable(o.GuaranteedLevel)
                    : null;
                if (victim is not null) _buffer.Remove(victim);
                else if (record.Level < o.GuaranteedLevel) return;
            }
            _buffer.AddLast(record);
        }
    }

    private LinkedListNode<LogRecord>? FirstDroppable(LogLevel guaranteed)
    {
        for (var node = _buffer.First; node is not null; node = node.Next)
            if (node.Value.Level < guaranteed) return node;
        return null;
    }

    /// <summary>Writes what the buffer holds to every enabled sink; a sink that throws does not stop the others.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken = default)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LogRecord[] batch;
            lock (_buffer)
            {
                batch = _buffer.ToArray();
                _buffer.Clear();
            }
            if (batch.Length == 0) return;

            foreach (var sink in _sinks)
            {
                if (!sink.IsEnabled) continue;
                try { await sink.WriteAsync(batch, cancellationToken).ConfigureAwait(false); }
                catch { /* a failing sink loses this batch alone */ }
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public void Flush()
    {
        DrainAsync().GetAwaiter().GetResult();
        foreach (var sink in _sinks)
        {
            if (!sink.IsEnabled) continue;
            try { sink.Flush(); } catch { /* non-fatal */ }
        }
    }
}
