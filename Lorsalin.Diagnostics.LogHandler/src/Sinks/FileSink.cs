using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler.Sinks;

/// <summary>
/// The canonical file log sink: appends each batch as newline-delimited JSON to
/// a daily-rolled file, and applies bounded retention.
/// </summary>
/// <remarks>
/// <para>Configuration is bound from the File sink section referenced by
/// <see cref="LogHandlerOptions.Sinks"/>; when absent the sink is disabled and writes nothing. An empty
/// <b>Path</b> defaults to a <c>logs</c> folder under the application's base directory.</para>
/// <para><b>Rolling:</b> when <see cref="FileSinkOptions.RollDaily"/> is on (the
/// default) each day gets its own <c>app-YYYY-MM-DD.log</c> file, so a specific
/// day can be located. When off, a single file is used.</para>
/// <para><b>Retention is bounded, never unbounded disk growth:</b>
/// files older than <see cref="FileSinkOptions.RetentionDays"/> are purged, and
/// when the directory exceeds <see cref="FileSinkOptions.RetentionMaxTotalMB"/>
/// the oldest (non-current) files are removed first. Cleanup runs whenever a file
/// is opened and is throttled afterwards. Any IO failure during cleanup is swallowed
/// — a diagnostic sink must never take an application down.</para>
/// </remarks>
public sealed class FileSink : ILogSink
{
    /// <summary>
    /// Stands in for the date part of the file name when daily rolling is off, and is also
    /// recognised by the owned-name pattern.
    /// </summary>
    private const string CurrentDateSentinel = "current";

    private static readonly JsonSerializerOptions _jsonOptions =
        new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    // LF matches the JSON-Lines format specification used by observability tools.
    private static readonly byte[] _newLineBytes = "\n"u8.ToArray();

    // Matches the exact rolled names this sink emits for the configured suffix:
    // <prefix>YYYY-MM-DD.log or, with a suffix, <prefix>YYYY-MM-DD-<suffix>.log.
    private static readonly Regex _ownedLogFileName = new(
        @"^app-(\d{4}-\d{2}-\d{2}|"
        + CurrentDateSentinel
        + @")(?:[-.][A-Za-z0-9_.-]+)?\.log$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly FileSinkOptions _options;
    private readonly string _directory;
    private readonly string? _suffix;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Reused across batches and cleared per write; it is swapped for a fresh 64 KB buffer when it
    /// grows past 1 MB.
    /// </summary>
    private ArrayBufferWriter<byte> _buffer = new(64 * 1024);

    private FileStream? _stream;
    private string? _streamId;
    /// <summary>
    /// Starting at MinValue makes the first rate-limited sweep due immediately.
    /// </summary>
    private DateTimeOffset _lastSweepUtc = DateTimeOffset.MinValue;
    private bool _warnedOnce;
    private long _purgedFiles;

    public FileSink(IOptions<LogHandlerOptions> options)
        : this(options, TimeProvider.System)
    {
    }

    /// <summary>The testable form — lets a test drive the roll and purge clock deterministically.</summary>
    public FileSink(IOptions<LogHandlerOptions> options, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);

        _options = options.Value?.Sinks?.File ?? new FileSinkOptions();
        _directory = ResolveDirectory(_options.Path);
        _suffix = SanitizeSuffix(_options.FileNameSuffix);
        _clock = timeProvider;
    }

    /// <summary>
    /// True when <paramref name="fileName"/> is a log file this sink writes.
    /// </summary>
    public static bool IsOwnFileName(string fileName)
        => _ownedLogFileName.IsMatch(fileName);

    /// <summary>Canonicalises the configured suffix, or returns null when it yields nothing usable.</summary>
    private static string? SanitizeSuffix(string? suffix)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return null;
        }

        // "{pid}" is expanded before sanitising so the process id lands in the name, letting
        // several processes share one directory without sharing a file.
        char[] characters = suffix.Trim()
            .Replace("{pid}", Environment.ProcessId.ToString(), StringComparison.OrdinalIgnoreCase)
            .ToCharArray();
        for (int index = 0; index < characters.Length; index++)
        {
            char character = characters[index];
            // Anything outside ASCII letters, digits, '-', '_' and '.' becomes '_', so a suffix
            // like "a/b c" yields "a_b_c" and cannot escape the directory.
            if (!(char.IsAsciiLetterOrDigit(character)
                  || character == '-' || character == '_' || character == '.'))
            {
                characters[index] = '_';
            }
        }

        // Leading and trailing dots are trimmed, so a suffix of "..." ends up empty and is treated
        // as no suffix.
        string sanitized = new string(characters).Trim('.');
        return sanitized.Length == 0 ? null : sanitized;
    }

    /// <summary>File name for a date: <c>app-2026-06-20.log</c> or <c>app-2026-06-20-diag.log</c>.</summary>
    private string FileNameFor(string datePart)
        => _suffix is null
            ? $"app-{datePart}.log"
            : $"app-{datePart}-{_suffix}.log";

    public string Name
        => "File";

    public bool IsEnabled
        => _options.Enabled;

    /// <summary>
    /// How many expired log files this sink's retention sweep has deleted over its lifetime. A
    /// diagnostics signal for operators and tests verifying retention behaviour.
    /// </summary>
    public long PurgedFileCount
        => Interlocked.Read(ref _purgedFiles);

    private static string ResolveDirectory(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }
        return Path.Combine(AppContext.BaseDirectory, "logs");
    }

    public async Task WriteAsync(
        IReadOnlyList<LogRecord> batch,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any file is opened or any sweep runs.
        if (batch.Count == 0)
        {
            return;
        }

        PrepareForWrite();
        // A failed open leaves no stream; the batch is dropped silently and the next batch
        // retries.
        if (_stream is null)
        {
            return;
        }

        MaintainRetentionIfDue();

        // Records captured on different threads can reach the sink slightly out of
        // order, but the on-disk file is read back newest-last, so emit chronologically.
        // The common case is a 1-record batch, which skips the sort and its allocations.
        IReadOnlyList<LogRecord> ordered =
            batch.Count is <= 1
                ? batch
                : batch.OrderBy(static r => r.TimestampUtc).ToArray();

        // Cleared before use so bytes from the previous batch are never written again.
        _buffer.Clear();

        await using (Utf8JsonWriter writer = new(_buffer))
        {
            foreach (LogRecord record in ordered)
            {
                WriteFileJsonRecord(writer, record);
                // Flushing the writer pushes its pending bytes into the buffer before the newline
                // is appended, keeping each record on its own line.
                writer.Flush();
                _buffer.Write(_newLineBytes);
                // Reset lets one writer emit many top-level objects into the same buffer.
                writer.Reset();
            }
        }

        FileStream stream = _stream!;
        // The whole batch goes out as a single write followed by a flush, so a reader sees
        // complete lines per batch.
        await stream.WriteAsync(_buffer.WrittenMemory, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // Keep the reusable writer buffer bounded. Production records are usually
        // small, but an unusually large structured batch should not leave one
        // process holding multi-megabyte buffers for every log sink.
        if (_buffer.Capacity > 1024 * 1024)
        {
            _buffer = new ArrayBufferWriter<byte>(64 * 1024);
        }
    }

    public void Flush()
    {
        try
        {
            _stream?.Flush();
        }
        catch
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        try
        {
            try
            {
                _stream?.Flush();
            }
            finally
            {
                _stream?.Dispose();
                _stream = null;
            }
        }
        catch
        {
            // Swallow.
        }
        return ValueTask.CompletedTask;
    }

    private static void WriteFileJsonRecord(Utf8JsonWriter writer, LogRecord record)
    {
        writer.WriteStartObject();

        // Round-trip "O" format keeps full precision and the UTC marker.
        writer.WriteString("timestamp", record.TimestampUtc.UtcDateTime.ToString("O"));
        writer.WriteString("category",  record.Category);
        writer.WriteString("level",     record.Level.ToString());

        if (record.Message is not null)
        {
            writer.WriteString("message", record.Message);
        }

        if (record.Exception is not null)
        {
            writer.WritePropertyName("exception");
            writer.WriteStartObject();
            writer.WriteString("type",    record.Exception.GetType().FullName);
            writer.WriteString("message", record.Exception.Message);
            if (record.Exception.StackTrace is not null)
            {
                writer.WriteString("stackTrace", record.Exception.StackTrace);
            }
            writer.WriteEndObject();
        }

        if (record.Context is { Count: > 0 })
        {
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            foreach (KeyValuePair<string, object?> kvp in record.Context)
            {
                writer.WritePropertyName(kvp.Key);
                // Values are serialised with nulls omitted inside objects; a null value itself is
                // still written as JSON null.
                JsonSerializer.Serialize(writer, kvp.Value, _jsonOptions);
            }
            writer.WriteEndObject();
        }

        writer.WriteEndObject();
    }

    // Re-checks the date on every batch so a long-running process rotates at the next
    // date boundary. Opening a new file also runs a retention sweep. If the open fails,
    // one stderr warning is written and the next batch tries again.
    private void PrepareForWrite()
    {
        // The date comes from the injected clock in UTC, so the roll boundary is UTC midnight
        // regardless of local time zone.
        string datePart = _options.RollDaily
            ? _clock.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd")
            : CurrentDateSentinel;

        // Same date and an open stream means no reopen; a date change or an earlier failure falls
        // through to open a new file.
        if (_stream is not null && _streamId == datePart)
        {
            return;
        }

        try
        {
            // Errors closing the old file are ignored so they cannot stop the new file from
            // opening; the handle is released even when the flush fails.
            try
            {
                _stream?.Flush();
            }
            finally
            {
                _stream?.Dispose();
            }
        }
        catch
        {
        }

        string path = Path.Combine(_directory, FileNameFor(datePart));
        try
        {
            Directory.CreateDirectory(_directory);
            // FileShare.Read lets other processes tail the file while this one appends.
            _stream = new FileStream(
                path,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 64 * 1024,
                useAsync: true);
            _streamId = datePart;
        }
        catch (Exception ex)
        {
            // Open failed -> no stream this batch; the cache is cleared so the next
            // batch re-attempts the open. Only the first failure warns.
            _stream = null;
            _streamId = null;
            TryWarnOnce(path, ex);
        }

        if (_stream is not null)
        {
            // A sweep runs on every successful open, ignoring the rate limit, so a roll to a new
            // day prunes at once.
            MaintainRetention();
        }
    }

    private void TryWarnOnce(string path, Exception ex)
    {
        if (_warnedOnce)
        {
            return;
        }

        // Set before writing, so even a failing stderr write counts as the one warning.
        _warnedOnce = true;
        try
        {
            Console.Error.WriteLine(
                $"[log-handler] File sink disabled: cannot open '{path}' for write (pid {Environment.ProcessId}). " +
                $"{ex.GetType().Name}: {ex.Message}. " +
                $"Check permissions and that the Path in the File sink options is absolute or resolvable. " +
                $"Diagnostics continue to ring buffer + console + observability.");
        }
        catch
        {
        }
    }

    // Rate-limit the retention sweep so a high-volume sink doesn't stat the whole
    // directory on every batch.
    private void MaintainRetentionIfDue()
    {
        int intervalMinutes = _options.EffectiveRetentionSweepIntervalMinutes;
        // Zero or a negative interval turns off rate-limited sweeps, leaving only the sweep on
        // file open.
        if (intervalMinutes <= 0)
        {
            return;
        }

        DateTimeOffset now = _clock.GetUtcNow();
        if (now - _lastSweepUtc < TimeSpan.FromMinutes(intervalMinutes))
        {
            return;
        }

        MaintainRetention();
    }

    // Directory-stat + delete sweep.
    private void MaintainRetention()
    {
        DateTimeOffset now = _clock.GetUtcNow();
        // Recorded before the early return so a disabled policy still resets the throttle.
        _lastSweepUtc = now;

        int retentionDays = _options.EffectiveRetentionDays;
        int maxTotalMB = _options.EffectiveRetentionMaxTotalMB;
        bool purgeByAge = retentionDays > 0;
        bool capSize = maxTotalMB > 0;
        if (!purgeByAge && !capSize)
        {
            return;
        }

        try
        {
            // With no open stream, today's date names the protected current file.
            string currentFile = FileNameFor(_streamId ?? now.UtcDateTime.ToString("yyyy-MM-dd"));
            string today = now.UtcDateTime.ToString("yyyy-MM-dd");

            // Only files matching this sink's own naming are considered; any other file
            // in the directory is not evidence that this sink created it.
            bool owned(FileInfo f) => _ownedLogFileName.IsMatch(f.Name);
            List<FileInfo> all =
                new DirectoryInfo(_directory).GetFiles("*.log", SearchOption.TopDirectoryOnly).Where(owned).ToList();

            List<FileInfo> removable =
                all.Where(f => !string.Equals(f.Name, currentFile, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(static f => f.LastWriteTimeUtc)
                    .ToList();

            // Age prune.
            if (purgeByAge)
            {
                var cutoffUtc = now.UtcDateTime.AddDays(-retentionDays);
                // Iterates backwards so RemoveAt does not shift entries still to be visited.
                for (int i = removable.Count - 1; i >= 0; i--)
                {
                    if (removable[i].LastWriteTimeUtc < cutoffUtc)
                    {
                        // A file that fails to delete stays in the list and still counts towards
                        // the size total.
                        if (TryDelete(removable[i]))
                        {
                            removable.RemoveAt(i);
                        }
                    }
                }
            }

            // Size cap, oldest first, protecting today's current file. "Current" is
            // matched by NAME, not by enumeration position.
            if (capSize)
            {
                // The current file's size counts towards the total but it is never a deletion
                // candidate.
                long total = removable.Sum(static f => f.Length)
                             + all.Where(f => string.Equals(f.Name, currentFile, StringComparison.OrdinalIgnoreCase))
                                  .Sum(static f => f.Length);
                // Widened to long before multiplying so large megabyte limits do not overflow int.
                long cap = (long)maxTotalMB * 1024 * 1024;
                // Today's file stays protected from the size cap too — it's the file being appended to.
                foreach (FileInfo f in removable)
                {
                    if (total <= cap)
                    {
                        break;
                    }
                    // The group holds the date or sentinel part of the name; a file dated today
                    // under another suffix is skipped too.
                    string datePart = _ownedLogFileName.Match(f.Name).Groups[1].Value;
                    if (string.Equals(datePart, today, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(datePart, CurrentDateSentinel, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    long len = f.Length;
                    if (TryDelete(f))
                    {
                        total -= len;
                    }
                }
            }
        }
        catch
        {
        }
    }

    private bool TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
            // Interlocked because PurgedFileCount may be read from other threads.
            Interlocked.Increment(ref _purgedFiles);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
