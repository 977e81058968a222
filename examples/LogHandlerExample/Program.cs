using System.Diagnostics;
using Lorsalin.Diagnostics.LogHandler;
using Lorsalin.Diagnostics.LogHandler.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// A host's part: the library's services and its ILogger provider; the file sink is on by default
// (override any LogHandler setting on the command line, e.g. --LogHandler:Sinks:File:Path=/tmp/logs).
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddLorsalinDiagnostics(builder.Configuration);
builder.Logging.AddLorsalinDiagnosticsLogging();

using var host = builder.Build();
await host.StartAsync();   // registers the pipeline into LogProxy and installs the Trace bridge

host.Services.GetRequiredService<ILogger<Program>>().LogInformation("Hello through ILogger<{Type}>", nameof(Program));
LogProxy.Log("Example", Lorsalin.Diagnostics.LogHandler.LogLevel.Information, "Hello through LogProxy",
    new Dictionary<string, object?> { ["answer"] = 42 });
Trace.WriteLine("Hello through Trace");

await host.StopAsync();    // flushes the buffer to the sinks
var dir = builder.Configuration["LogHandler:Sinks:File:Path"] ?? Path.Combine(AppContext.BaseDirectory, "logs");
Console.WriteLine($"Written to {Path.Combine(dir, $"app-{DateTime.UtcNow:yyyy-MM-dd}.log")}");
