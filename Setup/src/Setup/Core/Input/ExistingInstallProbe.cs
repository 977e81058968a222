namespace Setup.Core.Input;

/// <summary>
/// Finds an installation of the same instance name under an install directory: its
/// <c>Apps/Instance/{name}/Version</c> folder holding <c>instance.json</c> or the framework
/// markers the framework installer writes there.
/// </summary>
public static class ExistingInstallProbe
{
    private static readonly string[] Markers = { "instance.json", "framework.version", "active-framework.txt" };

    public static ExistingInstall? Detect(string? installDir, string name)
    {
        if (string.IsNullOrWhiteSpace(installDir) || string.IsNullOrWhiteSpace(name)) return null;
        var instanceRoot = Path.Combine(installDir, "Apps", "Instance", name);
        var versionDir = Path.Combine(instanceRoot, "Version");
        if (!Markers.Any(m => File.Exists(Path.Combine(versionDir, m)))) return null;

        string? version = null;
        try { version = File.ReadAllText(Path.Combine(versionDir, "active-framework.txt")).Trim(); }
        catch { /* marker absent or unreadable: version unknown */ }
        return new ExistingInstall(name, instanceRoot, string.IsNullOrEmpty(version) ? null : version);
    }
}

/// <summary>An installation found by <see cref="ExistingInstallProbe"/>.</summary>
public sealed record ExistingInstall(string InstanceName, string InstanceRoot, string? FrameworkVersion)
{
    public string Describe() =>
        $"An installation named '{InstanceName}' already exists at '{InstanceRoot}'" +
        (FrameworkVersion is null ? "" : $" (framework {FrameworkVersion})") + ".";
}
