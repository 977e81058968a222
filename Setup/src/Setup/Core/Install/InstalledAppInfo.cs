namespace Setup.Core.Install;

/// <summary>A base app the Store installer promoted.</summary>
public sealed class InstalledAppInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
