namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>Incremental channel: batches of records after console/file/db for observability UI.</summary>
public interface IObservabilityLogPublisher
{
    /// <summary>
    /// Receives each batch as a read-only list; cancellation is optional.
    /// </summary>
    Task PublishAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default);
}
