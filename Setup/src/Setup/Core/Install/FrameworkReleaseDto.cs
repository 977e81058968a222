namespace Setup.Core.Install;

/// <summary>One framework release of a category as the Store announces it.</summary>
public sealed class FrameworkReleaseDto
{
    public string Version { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>Absolute URL of the release ZIP.</summary>
    public string DownloadUrl { get; set; } = string.Empty;
    /// <summary>SHA-256 (hex) of the whole ZIP.</summary>
    public string Sha256 { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}
