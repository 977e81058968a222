/*
 * Holds one install outcome: a success flag, optional error text, and the installed apps.
 */
namespace Setup.Core.Install;

/// <summary>Outcome of <see cref="StoreAppInstaller.InstallAsync"/>.</summary>
public sealed class StoreAppInstallResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<InstalledAppInfo> Installed { get; set; } = new();
}
