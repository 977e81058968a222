using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lorsalin.Diagnostics.LogHandler.Sinks;

namespace Lorsalin.Diagnostics.LogHandler.DependencyInjection;

public static class AddLorsalinDiagnosticsExtensions
{
    /// <summary>
    /// Registers the Lorsalin diagnostics LogHandler: default options binding, sinks, buffer, pipeline,
    /// and singleton <see cref="ILogHandler"/> = <see cref="LogPipeline"/> (for hosted flush).
    /// Call from your composition root (API host).
    /// </summary>
    public static IServiceCollection AddLorsalinDiagnostics(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // The verbosity overlay is attached only when the configuration is also a builder;
        // otherwise no elevation is applied.
        if (configuration is IConfigurationBuilder builder)
        {
            // An existing overlay is reused, so calling this twice never adds a second source.
            var verbosityOverlay = builder.Sources.OfType<VerbosityOverlayConfigurationSource>().FirstOrDefault();
            if (verbosityOverlay is null)
            {
                verbosityOverlay = new VerbosityOverlayConfigurationSource();
                builder.Add(verbosityOverlay);
            }

            // Provider can still be null when this is registered, so it is read only when options
            // are built. Post-configure runs after Bind whatever the registration order.
            services.PostConfigure<LogHandlerOptions>(options => verbosityOverlay.Provider?.ApplyElevation(options));
        }

        services
            .AddOptions<LogHandlerOptions>()
            .Bind(configuration.GetSection(LogHandlerOptions.SectionName));

        // TryAddEnumerable skips an implementation type that is already registered, so repeated
        // calls never duplicate sinks.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILogSink, FileSink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILogSink, ConsoleSink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILogSink, DbSink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILogSink, ObservabilitySink>());

        services.TryAddSingleton<LogPipeline>();
        // Forwarding keeps ILogHandler and LogPipeline one instance. A separate ILogHandler
        // singleton would create a second pipeline.
        services.TryAddSingleton<ILogHandler>(static sp => sp.GetRequiredService<LogPipeline>());
        services.AddHostedService<LogProxyHostedService>();
        services.AddHostedService<LogBufferDrainHostedService>();

        return services;
    }

    /// <summary>
    /// Registers <see cref="LogProxyLoggerProvider"/> so
    /// <c>ILogger&lt;T&gt;</c> traffic hits the same sinks as <see cref="LogProxy"/>.
    /// </summary>
    public static ILoggingBuilder AddLorsalinDiagnosticsLogging(this ILoggingBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, LogProxyLoggerProvider>());
        return builder;
    }

    /// <summary>
    /// Registers <see cref="LogProxyLoggerProvider"/> for hosts that already call <c>AddLogging</c> without
    /// incremental <see cref="ILoggingBuilder"/> registrations.
    /// </summary>
    public static IServiceCollection AddLorsalinDiagnosticsLogging(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, LogProxyLoggerProvider>());
        return services;
    }
}
