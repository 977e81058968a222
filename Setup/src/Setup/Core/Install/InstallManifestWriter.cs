namespace Setup.Core.Install;

/// <summary>
/// Names recorded in the install manifest.
/// </summary>
public static class InstallManifestWriter
{
    /// <summary>The instance's nginx site (file <c>{name}.conf</c>).</summary>
    public static string ResolveNginxSiteName(string instanceName) => "lorsalin-" + instanceName.ToLowerInvariant();
}
