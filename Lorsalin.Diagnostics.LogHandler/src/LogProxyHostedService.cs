using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Inject <see cref="ILogHandler"/> instance into <see cref="LogProxy"/> with builtin <see cref="IHostedService"/>
/// when using IHost. This class is internal and mainly should not be used.
/// </summary>
internal sealed class LogProxyHostedService : IHostedService
{
    private readonly IServiceProvider _services;

    public LogProxyHostedService(IServiceProvider services)
    {
        _services = services;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Bootstrapper.RegisterToProxy(_services);
        // Installed after registration, so Trace and Debug output reaches LogProxy only once a
        // handler is in place.
        LogProxyTraceListener.Install();   // System.Diagnostics.Trace/Debug bridge
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Exceptions from the final flush are swallowed so that shutdown of the other hosted
        // services goes on.
        try { LogProxy.Flush(); } catch { /* non-fatal */ }
        return Task.CompletedTask;
    }
}
