namespace Setup.Core.Install;

/// <summary>The manifest's <c>compatibility</c> section; nothing reads its members yet.</summary>
public sealed class FrameworkManifestCompatibility
{
}
