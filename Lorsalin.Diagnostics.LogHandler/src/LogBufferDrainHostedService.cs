/*
 * Runs a background loop that waits the configured flush interval and then drains the pipeline's
 * buffer into its sinks. The interval is read again on every round, so an options change takes
 * effect at the next wait. On stop it flushes once more and then disposes all the sinks.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Drains the <see cref="LogPipeline"/> buffer every <see cref="LogHandlerOptions.FlushIntervalMs"/>;
/// on stop it flushes what is left and disposes the sinks.
/// </summary>
public sealed class LogBufferDrainHostedService : BackgroundService
{
    private readonly LogPipeline _pipeline;
    private readonly IOptionsMonitor<LogHandlerOptions> _options;

    public LogBufferDrainHostedService(LogPipeline pipeline, IOptionsMonitor<LogHandlerOptions> options)
    {
        _pipeline = pipeline;
        _options = options;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // A zero or negative interval becomes 1 ms. A zero delay would spin without
                // pausing, and -1 would wait forever.
                await Task.Delay(Math.Max(1, _options.CurrentValue.FlushIntervalMs), stoppingToken).ConfigureAwait(false);
                await _pipeline.DrainAsync(stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        // This runs after base.StopAsync has ended the loop and before any sink is disposed, so
        // the records still in the buffer reach sinks that are open.
        try { _pipeline.Flush(); } catch { /* non-fatal */ }
        foreach (var sink in _pipeline.Sinks)
        {
            try { await sink.DisposeAsync().ConfigureAwait(false); } catch { /* non-fatal */ }
        }
    }
}
