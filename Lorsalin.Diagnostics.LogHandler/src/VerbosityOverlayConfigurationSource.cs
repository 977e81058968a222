using Microsoft.Extensions.Configuration;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Configuration source carrying the active <see cref="VerbosityElevation"/>. Handing an elevation to
/// its <see cref="Provider"/> reloads the configuration, so the options are rebuilt with it applied.
/// </summary>
public sealed class VerbosityOverlayConfigurationSource : IConfigurationSource
{
    public VerbosityOverlayProvider? Provider { get; private set; }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
        => Provider ??= new VerbosityOverlayProvider();

    public sealed class VerbosityOverlayProvider : ConfigurationProvider
    {
        private VerbosityElevation? _elevation;

        /// <summary>Sets (or, with null, clears) the elevation and signals a configuration reload.</summary>
        public void SetElevation(VerbosityElevation? elevation)
        {
            _elevation = elevation;
            OnReload();
        }

        /// <summary>Copies the elevation's window end and baseline onto the options.</summary>
        public void ApplyElevation(LogHandlerOptions options)
        {
            if (_elevation is not { } e) return;
            options.ElevatedUntilUtc = e.ExpiresAtUtc;
            options.BaselineMinLevel = e.BaselineMinLevel;
            options.BaselineCategories = new Dictionary<string, string>(e.BaselineCategories, StringComparer.OrdinalIgnoreCase);
        }
    }
}
