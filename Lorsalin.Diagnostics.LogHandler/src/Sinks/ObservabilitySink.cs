using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>
/// A sink that publishes log records to a real-time channel, for example a SignalR
/// hub. Its configuration is bound from the Observability sink section
/// referenced by <see cref="LogHandlerOptions.Sinks"/>; absent configuration
/// disables the sink.
/// </summary>
public sealed class ObservabilitySink : ILogSink
{
    private readonly ObservabilitySinkOptions _options;
    /// <summary>
    /// Resolved optionally; with no publisher registered every batch is ignored and not counted as
    /// dropped.
    /// </summary>
    private readonly IObservabilityLogPublisher? _publisher;

    // Interlocked accumulator (like FileSink._purgedFiles): incremented by concurrent
    // publish-failure threads, so a plain ++ would lose increments under contention.
    private long _droppedCount;

    /// <summary>
    /// Takes the service provider rather than the publisher so the sink can be built even when no
    /// publisher is registered.
    /// </summary>
    public ObservabilitySink(IOptions<LogHandlerOptions> options, IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(services);

        _options = options.Value?.Sinks?.Observability ?? new ObservabilitySinkOptions();
        _publisher = services.GetService<IObservabilityLogPublisher>();
    }

    public string Name
        => "Observability";

    public bool IsEnabled
        => _options.Enabled;

    /// <summary>
    /// How many batches this sink has dropped over its lifetime because the
    /// publisher threw. The failure is swallowed, so this counter is the signal
    /// that records are being lost.
    /// </summary>
    public long DroppedCount
        => Interlocked.Read(ref _droppedCount);

    public async Task WriteAsync(
        IReadOnlyList<LogRecord> batch,
        CancellationToken cancellationToken = default)
    {
        // Skipped batches, whether empty or unpublishable, are not counted in DroppedCount.
        if (batch.Count == 0 || _publisher is null)
        {
            return;
        }

        // A publisher that throws is treated as a dropped batch, never a thrown pipeline fault.
        try
        {
            // A cancellation surfaced as an exception is caught here too and counted as a dropped
            // batch.
            await _publisher.PublishAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failure talking to the channel is swallowed by design; the
            // interlocked increment records that it happened.
            Interlocked.Increment(ref _droppedCount);
        }
    }

    public void Flush()
    {
    }

    public ValueTask DisposeAsync()
        => ValueTask.CompletedTask;
}
