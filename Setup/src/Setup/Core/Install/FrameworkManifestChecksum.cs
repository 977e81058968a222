namespace Setup.Core.Install;

/// <summary>The manifest's <c>checksum</c> section; nothing reads its members yet.</summary>
public sealed class FrameworkManifestChecksum
{
}
