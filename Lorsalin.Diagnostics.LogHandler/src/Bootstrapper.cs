using System;
using Microsoft.Extensions.DependencyInjection;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Bootstrapping when using dependency injection container.
/// Get <see cref="ILogHandler"/> from DI and conduct early injection to <see cref="LogProxy"/>.
/// </summary>
public static class Bootstrapper
{
    public static void RegisterToProxy(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // If a handler is already registered, return before resolving ILogHandler, so a second
        // call neither replaces it nor resolves a new one.
        if (LogProxy.IsRegistered) return;

        var handler = services.GetRequiredService<ILogHandler>();
        LogProxy.Register(handler);
    }
}
