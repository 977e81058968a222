namespace Setup.Core.Install;

/// <summary>The manifest's <c>buildMetadata</c> section; nothing reads its members yet.</summary>
public sealed class FrameworkManifestBuildMetadata
{
}
