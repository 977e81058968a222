/*
 * Manifest lists files to fetch, each with a URL, an expected SHA-256 and a size, plus service
 * settings used after install; collections and nested objects start non-null.
 */
using Setup.Core.Install;

namespace Setup.Core.Models;

public sealed class Manifest
{
    public string Version { get; set; } = "1.0.0";

    public List<ManifestFile> Files { get; set; } = new();

    public PostInstall PostInstall { get; set; } = new();
}

public sealed class ManifestFile
{
    public string Name { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public long Size { get; set; }
}

public sealed class PostInstall
{
    public bool CreateService { get; set; }

    public string ServiceName { get; set; } = "LorsalinService";

    /// <summary>
    /// The default is copied from a newly built FrameworkDeployOptions instance, so both types
    /// share the same default user.
    /// </summary>
    public string ServiceUser { get; set; } = new FrameworkDeployOptions().ServiceUser;

    public int ServicePort { get; set; } = 5005;
}
