using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>
/// A sink that persists log records to a database. Its configuration is bound
/// from the DB sink section referenced by <see cref="LogHandlerOptions.Sinks"/>
/// (a connection string); absent configuration disables the sink.
/// </summary>
public sealed class DbSink : ILogSink
{
    /// <summary>
    /// Null Value, Sinks or Db all collapse to a default options instance, so the constructor never
    /// throws on absent configuration.
    /// </summary>
    private readonly DbSinkOptions _options;

    public DbSink(IOptions<LogHandlerOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options.Value?.Sinks?.Db ?? new DbSinkOptions();
    }

    public string Name
        => "Db";

    public bool IsEnabled
        => _options.Enabled;

    /// <summary>
    /// Accepts and discards every batch, including empty ones; nothing is persisted here.
    /// </summary>
    public Task WriteAsync(
        IReadOnlyList<LogRecord> batch,
        CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    public void Flush()
    {
    }

    public ValueTask DisposeAsync()
        => ValueTask.CompletedTask;
}
