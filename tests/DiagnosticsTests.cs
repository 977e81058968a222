/*
 * Tests the diagnostics logging pipeline along three paths. One shared host, started once by the
 * LogProxyHost fixture, routes LogProxy, ILogger and Trace calls into a JSON file sink in a
 * temporary directory and into MemorySink. PipelineTests build separate service providers with
 * chosen LogHandler settings and the file sink off, and check level filtering, verbosity
 * elevation, buffering, flushing and the console, observability and PostgreSQL sinks.
 * FileSinkRetentionTests drive FileSink directly with a fixed clock to check deletion by age and
 * by total size. Records are matched by a fresh GUID marker, so output from other tests in the
 * same sink does not interfere.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Lorsalin.Diagnostics.LogHandler;
using Lorsalin.Diagnostics.LogHandler.DependencyInjection;
using Lorsalin.Diagnostics.LogHandler.Sinks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using LogLevel = Lorsalin.Diagnostics.LogHandler.LogLevel;

namespace Lorsalin.Tests;

/// <summary>Keeps every record it is handed.</summary>
public sealed class MemorySink : ILogSink
{
    /// <summary>
    /// A concurrent queue keeps records in batch order and lets the tests enumerate it while sinks
    /// may still enqueue.
    /// </summary>
    public ConcurrentQueue<LogRecord> Records { get; } = new();
    public string Name => "Memory";
    public bool IsEnabled => true;
    public Task WriteAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default)
    {
        foreach (var r in batch) Records.Enqueue(r);
        return Task.CompletedTask;
    }
    public void Flush() { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// The one host of the test run, joined as a program joins it; its start registers its pipeline
/// into the static <see cref="LogProxy"/>. Every test that goes through LogProxy belongs to its collection.
/// </summary>
public sealed class LogProxyHost : IAsyncLifetime
{
    public string LogDir { get; } = Directory.CreateTempSubdirectory("lorsalin-log-").FullName;
    public MemorySink Memory { get; } = new();
    public IHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The empty builder adds no default configuration sources, so the in-memory entry alone
        // sets the file sink's directory.
        var builder = Microsoft.Extensions.Hosting.Host.CreateEmptyApplicationBuilder(new());
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["LogHandler:Sinks:File:Path"] = LogDir });
        // The instance is registered before AddLorsalinDiagnostics, so the pipeline writes to it
        // alongside the file sink and tests can inspect what arrived.
        builder.Services.AddSingleton<ILogSink>(Memory);
        builder.Services.AddLorsalinDiagnostics(builder.Configuration);
        builder.Logging.AddLorsalinDiagnosticsLogging();
        Host = builder.Build();
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before its directory is deleted, so the file sink is done writing
        // first.
        await Host.StopAsync();
        Host.Dispose();
        Directory.Delete(LogDir, true);
    }
}

[CollectionDefinition("LogProxy")]
public sealed class LogProxyCollection : ICollectionFixture<LogProxyHost>;

/// <summary>Tests that swap Console.Out run alone: any other test's log line would land in what they capture.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public sealed class ConsoleCollection;

[Collection("LogProxy")]
public sealed class LogProxyPathTests(LogProxyHost host)
{
    /// <summary>
    /// The sink is shared by all tests in the collection, so only records whose message contains
    /// this test's marker are returned.
    /// </summary>
    private List<LogRecord> With(string marker) => host.Memory.Records.Where(r => r.Message?.Contains(marker) == true).ToList();

    [Fact]
    public void LogProxy_RecordLandsInTodaysFile()
    {
        var marker = Guid.NewGuid().ToString();
        LogProxy.Log("Setup", LogLevel.Information, marker, new Dictionary<string, object?> { ["step"] = 3 });
        LogProxy.Flush();

        // The file name uses the UTC date, so the file matches the day the record was written.
        var path = Path.Combine(host.LogDir, $"app-{DateTime.UtcNow:yyyy-MM-dd}.log");
        // ReadWrite sharing lets the file be opened while the running host's sink may still hold
        // it for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        using var json = JsonDocument.Parse(reader.ReadToEnd().Split('\n').Single(l => l.Contains(marker)));
        Assert.Equal("Setup", json.RootElement.GetProperty("category").GetString());
        Assert.Equal(3, json.RootElement.GetProperty("data").GetProperty("step").GetInt32());
    }

    [Fact]
    public void ILogger_CarriesTheScopeValuesWhileTheScopeIsOpen()
    {
        var logger = host.Host.Services.GetRequiredService<ILogger<LogProxyPathTests>>();
        var marker = Guid.NewGuid().ToString();
        using (logger.BeginScope(new Dictionary<string, object> { ["RequestId"] = "r-1" }))
            logger.LogWarning("inside {Marker}", marker);
        logger.LogWarning("after {Marker}", marker);
        LogProxy.Flush();

        var records = With(marker);
        // ILogger<T> gives records the full type name as their category.
        Assert.All(records, r => Assert.Equal(typeof(LogProxyPathTests).FullName, r.Category));
        Assert.Equal("r-1", records.Single(r => r.Message!.StartsWith("inside")).Context!["RequestId"]);
        // A record logged after the scope is disposed carries no context at all, not an empty one.
        Assert.Null(records.Single(r => r.Message!.StartsWith("after")).Context);
    }

    [Fact]
    public void Trace_IsRoutedIntoLogProxy()
    {
        var marker = Guid.NewGuid().ToString();
        Trace.Write("line ");
        Trace.WriteLine(marker);
        Trace.TraceWarning("warn {0}", marker);
        LogProxy.Flush();

        var records = With(marker);
        // Trace.Write and Trace.WriteLine join into one Information record, while TraceWarning
        // formats its argument into a Warning record.
        Assert.Contains(records, r => r is { Category: "Trace", Level: LogLevel.Information } && r.Message == "line " + marker);
        Assert.Contains(records, r => r is { Category: "Trace", Level: LogLevel.Warning } && r.Message == "warn " + marker);
    }
}

/// <summary>Tests that swap <see cref="Console.Out"/> run one at a time.</summary>
[Collection("Console")]
public sealed class PipelineTests
{
    /// <summary>A pipeline as AddLorsalinDiagnostics builds it, file sink off, with a memory sink; settings are "Key=Value" under LogHandler.</summary>
    private static (LogPipeline Pipeline, MemorySink Memory, ConfigurationManager Config, ServiceProvider Services) Build(
        Action<IServiceCollection>? register, params string[] settings)
    {
        var config = new ConfigurationManager();
        // Each setting is split at its first '=' only, so a connection string value keeps its own
        // '=' signs; "MinLevel=Debug" becomes LogHandler:MinLevel with value Debug.
        config.AddInMemoryCollection(settings.Append("Sinks:File:Enabled=false").Select(s => s.Split('=', 2))
            .ToDictionary(p => "LogHandler:" + p[0], p => (string?)p[1]));
        var services = new ServiceCollection();
        var memory = new MemorySink();
        services.AddSingleton<ILogSink>(memory);
        // Extra registrations, such as a publisher, go in before AddLorsalinDiagnostics runs.
        register?.Invoke(services);
        services.AddLorsalinDiagnostics(config);
        var provider = services.BuildServiceProvider();
        return (provider.GetRequiredService<LogPipeline>(), memory, config, provider);
    }

    [Fact]
    public async Task ConsoleSink_WritesOneLinePerRecord()
    {
        var (pipeline, _, _, _) = Build(null, "Sinks:Console:Enabled=true");
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            pipeline.Log("Setup", LogLevel.Warning, new InvalidOperationException("boom"), "disk low", null);
            await pipeline.DrainAsync();
        }
        finally { Console.SetOut(previous); }
        // The expected line shows the layout: category in brackets, level, message, then the
        // exception message after " :: ".
        Assert.Contains("[Setup] Warning: disk low :: boom", output.ToString());
    }

    private sealed class ThrowingPublisher : IObservabilityLogPublisher
    {
        public Task PublishAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken = default) => throw new IOException("hub down");
    }

    [Fact]
    public async Task ObservabilitySink_CountsBatchesItsPublisherFailed()
    {
        var (pipeline, _, _, services) = Build(s => s.AddSingleton<IObservabilityLogPublisher, ThrowingPublisher>(), "Sinks:Observability:Enabled=true");
        pipeline.Log("Setup", LogLevel.Information, null, "one", null);
        await pipeline.DrainAsync();
        // One batch with one record failed in the publisher, so the sink reports a dropped count
        // of 1 instead of throwing out of DrainAsync.
        Assert.Equal(1, services.GetServices<ILogSink>().OfType<ObservabilitySink>().Single().DroppedCount);
    }

    [Fact]
    public void Elevation_HoldsUntilItsWindowEndsThenTheBaselineApplies()
    {
        var (pipeline, _, config, _) = Build(null, "MinLevel=Debug");
        // The overlay provider is reached through the configuration sources, where
        // AddLorsalinDiagnostics added it to the config passed in.
        var overlay = config.Sources.OfType<VerbosityOverlayConfigurationSource>().Single().Provider!;
        var baseline = new Dictionary<string, string> { ["Setup"] = "Error" };

        overlay.SetElevation(new VerbosityElevation(DateTime.UtcNow.AddMinutes(5), LogLevel.Warning, baseline));
        // While the window is open, Debug passes for Setup even though the baseline sets Setup to
        // Error.
        Assert.True(pipeline.IsEnabled(LogLevel.Debug, "Setup"));
        Assert.Equal(LogLevel.Warning, pipeline.VerbosityElevation?.BaselineMinLevel);

        overlay.SetElevation(new VerbosityElevation(DateTime.UtcNow.AddMinutes(-1), LogLevel.Warning, baseline));
        // After expiry the baseline rules: Setup at Error rejects Warning, and other categories
        // fall to the Warning minimum, which also overrides MinLevel=Debug for Information.
        Assert.False(pipeline.IsEnabled(LogLevel.Warning, "Setup"));
        Assert.True(pipeline.IsEnabled(LogLevel.Warning, "Other"));
        Assert.False(pipeline.IsEnabled(LogLevel.Information, "Other"));
    }

    [Fact]
    public void LegacyLevelCodes_SetTheirOwnLevels()
    {
        var (pipeline, _, _, _) = Build(null, "MinLevel=Trace", "Categories:Debugging=1", "Categories:Errors=5", "Categories:Fatal=6");
        // The numeric codes set their own levels: 1 enables Debug, 5 Error and 6 Critical, each
        // rejecting the level just below.
        Assert.Equal((false, true), (pipeline.IsEnabled(LogLevel.Trace, "Debugging"), pipeline.IsEnabled(LogLevel.Debug, "Debugging")));
        Assert.Equal((false, true), (pipeline.IsEnabled(LogLevel.Warning, "Errors"), pipeline.IsEnabled(LogLevel.Error, "Errors")));
        Assert.Equal((false, true), (pipeline.IsEnabled(LogLevel.Error, "Fatal"), pipeline.IsEnabled(LogLevel.Critical, "Fatal")));
    }

    [Fact]
    public async Task FullBuffer_DropsOldestButKeepsGuaranteed()
    {
        var (pipeline, memory, _, _) = Build(null, "BufferCapacity=2");
        pipeline.Log("c", LogLevel.Warning, null, "guaranteed", null);
        pipeline.Log("c", LogLevel.Information, null, "old-1", null);
        pipeline.Log("c", LogLevel.Information, null, "old-2", null);
        pipeline.Log("c", LogLevel.Information, null, "newest", null);
        await pipeline.DrainAsync();
        // With capacity 2, old-1 and old-2 are pushed out as newer Information records arrive,
        // while the earlier Warning record is still delivered.
        Assert.Equal(["guaranteed", "newest"], memory.Records.Select(r => r.Message));
    }

    [Fact]
    public void FlushOnLevel_WritesTheBufferAtOnce()
    {
        var (pipeline, memory, _, _) = Build(null, "FlushOnLevel=Error");
        pipeline.Log("c", LogLevel.Warning, null, "held", null);
        // Below FlushOnLevel the record stays buffered and nothing reaches the sink.
        Assert.Empty(memory.Records);
        pipeline.Log("c", LogLevel.Error, null, "urgent", null);
        // The Error record writes itself and the held record synchronously, in order, without
        // DrainAsync.
        Assert.Equal(["held", "urgent"], memory.Records.Select(r => r.Message));
    }

    [Fact]
    public async Task DbSink_PersistsRowsInPostgreSql()
    {
        var cs = Environment.GetEnvironmentVariable("LORSALIN_TEST_PG");
        if (cs is null)
        {
            // Only outside CI may this pass without a database; .ci/run starts one.
            Assert.NotEqual("true", Environment.GetEnvironmentVariable("CI"));
            return;
        }
        var (pipeline, _, _, _) = Build(null, "Sinks:Db:Enabled=true", "Sinks:Db:ConnectionString=" + cs);
        var category = "db-" + Guid.NewGuid();
        // The apostrophes in the context value and the message check that quoted text is stored
        // unchanged.
        using (LogContext.Push(new() { ["tenant"] = "t'1" }))
            pipeline.Log(category, LogLevel.Error, new InvalidOperationException("boom"), "it's down", null);

        await using var connection = new NpgsqlConnection(cs);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "SELECT level, message, exception, context->>'tenant' FROM log_records WHERE category = $1", connection)
        { Parameters = { new() { Value = category } } };
        await using var reader = await command.ExecuteReaderAsync();
        Assert.True(await reader.ReadAsync());
        Assert.Equal(("Error", "it's down", "t'1"), (reader.GetString(0), reader.GetString(1), reader.GetString(3)));
        Assert.Contains("boom", reader.GetString(2));
        // The category is unique to this run, so exactly one row is expected.
        Assert.False(await reader.ReadAsync());
    }
}

public sealed class FileSinkRetentionTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 6, 20, 12, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory("lorsalin-retention-").FullName;

    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// A fixed clock makes "today" and every file's age computed from the same instant as
        /// Seed's timestamps.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => Now;
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private void Seed(string name, int daysOld, int bytes = 10)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, new byte[bytes]);
        // The last-write time is what sets a file's age, independent of the date in its name.
        File.SetLastWriteTimeUtc(path, Now.UtcDateTime.AddDays(-daysOld));
    }

    private async Task<string[]> WriteOneAndList(FileSinkOptions options)
    {
        options.Path = _dir;
        // FileSink is built directly with options and the fixed clock, bypassing the host.
        var sink = new FileSink(Options.Create(new LogHandlerOptions { Sinks = { File = options } }), new Clock());
        // Writing one record creates the clock day's file, and retention runs over the directory
        // by the time DisposeAsync returns.
        await sink.WriteAsync([new LogRecord(Now, "c", LogLevel.Information, "m", null, null)]);
        await sink.DisposeAsync();
        return Directory.GetFiles(_dir).Select(Path.GetFileName).Order().ToArray()!;
    }

    [Fact]
    public async Task Retention_ByAge_DeletesOnlyTheSinksOwnExpiredFiles()
    {
        Seed("app-2026-05-01.log", 50);
        Seed("app-2026-05-02-diag.log", 49);
        Seed("app-2026-06-10.log", 10);
        Seed("other-2026-05-01.log", 50);
        Assert.Equal(["app-2026-06-10.log", "app-2026-06-20.log", "other-2026-05-01.log"],
            await WriteOneAndList(new FileSinkOptions { RetentionDays = 30 }));
    }

    [Fact]
    public async Task Retention_BySize_DeletesOldestFirstButNoFileDatedToday()
    {
        Seed("app-2026-06-20-other.log", 5, 400_000);
        Seed("app-2026-06-17.log", 3, 400_000);
        Seed("app-2026-06-18.log", 2, 400_000);
        Assert.Equal(["app-2026-06-18.log", "app-2026-06-20-other.log", "app-2026-06-20.log"],
            await WriteOneAndList(new FileSinkOptions { RetentionDays = 0, RetentionMaxTotalMB = 1 }));
    }
}
