namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// An output of the pipeline: receives the buffered records in batches.
/// </summary>
public interface ILogSink : IAsyncDisposable
{
    string Name { get; }

    bool IsEnabled { get; }

    Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default);

    void Flush();
}
