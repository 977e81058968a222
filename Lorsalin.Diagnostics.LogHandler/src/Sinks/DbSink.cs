using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Npgsql;
using NpgsqlTypes;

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
    private NpgsqlDataSource? _dataSource;
    private bool _schemaReady;

    /// <summary>The table the sink writes to (PostgreSQL); created on the first write.</summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS log_records (
            id            bigserial PRIMARY KEY,
            timestamp_utc timestamptz NOT NULL,
            category      text NOT NULL,
            level         text NOT NULL,
            message       text,
            exception     text,
            context       jsonb
        )
        """;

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
    /// Inserts the batch into <c>log_records</c> in one round trip, creating the table first if this
    /// sink has not yet done so.
    /// </summary>
    public async Task WriteAsync(
        IReadOnlyList<LogRecord> batch,
        CancellationToken cancellationToken = default)
    {
        if (batch.Count == 0) return;
        _dataSource ??= NpgsqlDataSource.Create(_options.ConnectionString
            ?? throw new InvalidOperationException("The Db sink has no ConnectionString."));
        await using var connection = await _dataSource.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = new NpgsqlBatch(connection);
        if (!_schemaReady) command.BatchCommands.Add(new NpgsqlBatchCommand(Schema));
        foreach (LogRecord r in batch)
        {
            var insert = new NpgsqlBatchCommand(
                "INSERT INTO log_records (timestamp_utc, category, level, message, exception, context) VALUES ($1, $2, $3, $4, $5, $6)");
            insert.Parameters.AddWithValue(r.TimestampUtc.UtcDateTime);
            insert.Parameters.AddWithValue(r.Category);
            insert.Parameters.AddWithValue(r.Level.ToString());
            insert.Parameters.AddWithValue(NpgsqlDbType.Text, (object?)r.Message ?? DBNull.Value);
            insert.Parameters.AddWithValue(NpgsqlDbType.Text, (object?)r.Exception?.ToString() ?? DBNull.Value);
            insert.Parameters.AddWithValue(NpgsqlDbType.Jsonb, r.Context is null ? DBNull.Value : JsonSerializer.Serialize(r.Context));
            command.BatchCommands.Add(insert);
        }
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        _schemaReady = true;
    }

    public void Flush()
    {
    }

    public ValueTask DisposeAsync()
    {
        var dataSource = _dataSource;
        _dataSource = null;
        return dataSource?.DisposeAsync() ?? ValueTask.CompletedTask;
    }
}
