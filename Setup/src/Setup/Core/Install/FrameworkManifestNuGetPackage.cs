namespace Setup.Core.Install;

/// <summary>One row of the manifest's <c>packages[]</c>.</summary>
public sealed class FrameworkManifestNuGetPackage
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}
