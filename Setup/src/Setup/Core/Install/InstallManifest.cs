namespace Setup.Core.Install;

/// <summary>Install-manifest shape registered with the JSON context; nothing reads its members yet.</summary>
public sealed class InstallManifest
{
}
