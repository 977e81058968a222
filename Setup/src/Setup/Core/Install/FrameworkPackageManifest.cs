namespace Setup.Core.Install;

/// <summary>The <c>manifest.json</c> at the root of a framework release ZIP.</summary>
public sealed class FrameworkPackageManifest
{
    public int ManifestVersion { get; set; }
    public string PackageType { get; set; } = string.Empty;
    public string ReleaseId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Variant { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// The minimum-version check compares these three numbers, not Version, which only has to be
    /// non-blank.
    /// </summary>
    public int Major { get; set; }
    public int Minor { get; set; }
    public int Revision { get; set; }
    public FrameworkManifestCompatibility? Compatibility { get; set; }
    public FrameworkManifestBuildMetadata? BuildMetadata { get; set; }
    public FrameworkManifestChecksum? Checksum { get; set; }
    /// <summary>The NuGet packages the release embeds under <c>NuGetPackages/</c>.</summary>
    public List<FrameworkManifestNuGetPackage> Packages { get; set; } = new();
    public long SizeBytes { get; set; }
    public string Signer { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    /// <summary>
    /// This member is excluded from the Ed25519-signed bytes, while Signer is included.
    /// </summary>
    public string Signature { get; set; } = string.Empty;
}
