namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// What <see cref="LogProxy"/> hands its records to; <see cref="LogPipeline"/> in a host.
/// </summary>
public interface ILogHandler
{
    /// <summary>The elevation currently applied, or null when none is.</summary>
    VerbosityElevation? VerbosityElevation { get; }

    bool IsEnabled(LogLevel level, string category);

    void Log(string category, LogLevel level, Exception? exception, string? message, IReadOnlyDictionary<string, object?>? data);

    void Flush();
}
