namespace Setup.Core.Install;

/// <summary>One <c>payloadLayout</c> entry; an empty <see cref="Target"/> is the category root.</summary>
public sealed class FrameworkManifestPayloadEntry
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}
