namespace Setup.Core.Install;

/// <summary>Outcome of <see cref="FrameworkInstaller.RunAsync"/>: the installed version and where each category's binaries now live.</summary>
public sealed class FrameworkInstallResult
{
    public bool Success { get; set; }

    public string Version { get; set; } = string.Empty;

    public Dictionary<FrameworkCategoryKind, string> ExtractedRoots { get; set; } = new();
}
