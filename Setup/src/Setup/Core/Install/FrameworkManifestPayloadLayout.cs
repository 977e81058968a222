namespace Setup.Core.Install;

/// <summary>The manifest's <c>payloadLayout</c>: where each package's libraries land.</summary>
public sealed class FrameworkManifestPayloadLayout
{
    public List<FrameworkManifestPayloadEntry> Entries { get; set; } = new();
}
