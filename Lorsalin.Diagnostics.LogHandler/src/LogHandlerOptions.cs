using System;
using System.Collections.Generic;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// LogHandler configuration model.
/// </summary>
public sealed class LogHandlerOptions
{
    /// <summary>Configuration section the options are bound from.</summary>
    public const string SectionName = "LogHandler";

    /// <summary>Master switch for the entire LogHandler.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Global default minimum log level.</summary>
    public LogLevel MinLevel { get; set; } = LogLevel.Information;

    /// <summary>Bounded buffer size.</summary>
    public int BufferCapacity { get; set; } = 16384;

    /// <summary>Timer flush interval (milliseconds).</summary>
    public int FlushIntervalMs { get; set; } = 10_000;

    /// <summary>Buffer full drop policy.</summary>
    public string DropPolicy { get; set; } = "DropOldest";

    /// <summary>Logs at this level or above are treated as guaranteed delivery.</summary>
    public LogLevel GuaranteedLevel { get; set; } = LogLevel.Warning;

    /// <summary>Logs at this level or above trigger an immediate flush.</summary>
    public LogLevel FlushOnLevel { get; set; } = LogLevel.Error;

    /// <summary>Category → minimum level table. e.g. { "System.Net" : "Warning" }</summary>
    public Dictionary<string, string> Categories { get; set; } = new();

    /// <summary>Per-sink output settings.</summary>
    public SinksOptions Sinks { get; set; } = new();

    /// <summary>
    /// Category level resolution. The exact match in `Categories`, else the `*` wildcard, else the
    /// global `MinLevel`. Once `ElevatedUntilUtc` has passed, the baseline values are used instead.
    /// </summary>
    public LogLevel ResolveMin(string? category)
    {
        // All three conditions must hold before the window ends; with no BaselineMinLevel,
        // elevated settings stay in force even after ElevatedUntilUtc has passed.
        if (ElevatedUntilUtc.HasValue
            && BaselineMinLevel.HasValue
            && DateTime.UtcNow > ElevatedUntilUtc.Value)
        {
            // A null BaselineCategories keeps the current Categories table and reverts only the
            // global level.
            return Resolve(BaselineCategories ?? Categories, BaselineMinLevel.Value, category);
        }

        return Resolve(Categories, MinLevel, category);
    }

    /// <summary>
    /// Transient window end (UTC). The current settings are in effect only while now &lt;= it.
    /// Null = no window.
    /// </summary>
    public DateTime? ElevatedUntilUtc { get; set; }

    /// <summary>
    /// Baseline global minimum level. When ElevatedUntilUtc is reached,
    /// ResolveMin reverts to it. Null = no baseline.
    /// </summary>
    public LogLevel? BaselineMinLevel { get; set; }

    /// <summary>
    /// Baseline `Categories` map. When ElevatedUntilUtc is reached, resolution reverts to this map
    /// (or to `Categories` when null).
    /// </summary>
    public Dictionary<string, string>? BaselineCategories { get; set; }

    /// <summary>
    /// Category → minimum-level resolution using the given table and global default.
    /// Tries the exact category first, then a `*` wildcard.
    /// </summary>
    private static LogLevel Resolve(Dictionary<string, string> categories, LogLevel globalMin, string? category)
    {
        // An exact entry that fails to parse is skipped and falls through to the wildcard, then to
        // the global default, rather than failing.
        if (category is not null && categories.TryGetValue(category, out var exact) && TryParseLevel(exact, out var exactLevel))
            return exactLevel;
        if (categories.TryGetValue("*", out var wildcard) && TryParseLevel(wildcard, out var wildcardLevel))
            return wildcardLevel;
        return globalMin;
    }

    /// <summary>
    /// Parses a category-table/environment level token. Tries a numeric legacy code first (see <see cref="FromLegacyInt"/>),
    /// then the textual name (case-insensitive). False + Information if a token is empty.
    /// </summary>
    internal static bool TryParseLevel(string? token, out LogLevel level)
    {
        level = LogLevel.Information;
        // Empty or whitespace tokens return false, so Resolve ignores that table entry.
        if (string.IsNullOrWhiteSpace(token)) return false;
        // Numbers are tried before names, so a token such as "4" is read as a legacy code
        // (Warning), not as the enum's own numeric value.
        if (int.TryParse(token, out var n)) { level = FromLegacyInt(n); return true; }
        return Enum.TryParse(token, ignoreCase: true, out level);
    }

    /// <summary>
    /// Maps a legacy integer level code (0=Trace 1=Debug 2=ToSecond 3=Normal 4=Warning 5=Error 6=Fatal)
    /// to a <see cref="LogLevel"/>.
    /// </summary>
    public static LogLevel FromLegacyInt(int legacy) => legacy switch
    {
        <= 0 => LogLevel.Trace,
        <= 2 => LogLevel.Debug,
        3 => LogLevel.Information,
        4 => LogLevel.Warning,
        5 => LogLevel.Error,
        6 => LogLevel.Critical,
        _ => LogLevel.Error,
    };
}

/// <summary>
/// Each sink has its own settings object, created by default, so a missing configuration section
/// leaves it non-null.
/// </summary>
public sealed class SinksOptions
{
    public FileSinkOptions File { get; set; } = new();
    public ConsoleSinkOptions Console { get; set; } = new();
    public DbSinkOptions Db { get; set; } = new();

    /// <summary>
    /// OTLP backend sink settings.
    /// </summary>
    public ObservabilitySinkOptions Observability { get; set; } = new();
}

public sealed class FileSinkOptions
{
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Target log directory.
    /// </summary>
    public string? Path { get; set; }

    /// <summary>Daily rotation.</summary>
    public bool RollDaily { get; set; } = true;

    /// <summary>Format (json | text).</summary>
    public string Format { get; set; } = "json";

    /// <summary>File name suffix (empty = none).</summary>
    public string? FileNameSuffix { get; set; }

    /// <summary>Retention days. null = <see cref="DefaultRetentionDays"/>.</summary>
    public int? RetentionDays { get; set; }

    /// <summary>Total file size upper limit (MB). null = <see cref="DefaultRetentionMaxTotalMB"/>.</summary>
    public int? RetentionMaxTotalMB { get; set; }

    /// <summary>
    /// Time interval to repeat retention sweeping (minutes). null = <see cref="DefaultRetentionSweepIntervalMinutes"/>.
    /// </summary>
    public int? RetentionSweepIntervalMinutes { get; set; }

    /// <summary>
    /// These defaults apply only through the Effective* properties; the raw nullable settings stay
    /// null.
    /// </summary>
    public const int DefaultRetentionDays = 30;
    public const int DefaultRetentionMaxTotalMB = 2048;
    public const int DefaultRetentionSweepIntervalMinutes = 60;

    /// <summary>Retention sweep interval given default application (null→<see cref="DefaultRetentionSweepIntervalMinutes"/> / negative→0).</summary>
    public int EffectiveRetentionSweepIntervalMinutes => Math.Max(0, RetentionSweepIntervalMinutes ?? DefaultRetentionSweepIntervalMinutes);

    /// <summary>Retention days given default application (null→<see cref="DefaultRetentionDays"/> / negative→0).</summary>
    public int EffectiveRetentionDays => Math.Max(0, RetentionDays ?? DefaultRetentionDays);

    /// <summary>Total size upper limit given default application (null→<see cref="DefaultRetentionMaxTotalMB"/> / negative→0).</summary>
    public int EffectiveRetentionMaxTotalMB => Math.Max(0, RetentionMaxTotalMB ?? DefaultRetentionMaxTotalMB);
}

public sealed class ConsoleSinkOptions
{
    /// <summary>
    /// Console, database and observability outputs are off unless configuration turns them on,
    /// while the file output is on by default.
    /// </summary>
    public bool Enabled { get; set; } = false;
}

public sealed class DbSinkOptions
{
    public bool Enabled { get; set; } = false;

    /// <summary>PostgreSQL connection string (Npgsql form).</summary>
    public string? ConnectionString { get; set; }
}

public sealed class ObservabilitySinkOptions
{
    public bool Enabled { get; set; } = false;
}
