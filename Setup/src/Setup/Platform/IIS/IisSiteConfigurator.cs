/*
 * Brings an IIS application pool and site to the state an IisSiteSpec describes. Existence is
 * judged by the exit code of an appcmd list query, which picks add or set. The pool comes first,
 * then the site's bindings and path, then the root application's pool. The HTTPS certificate is
 * bound next if one is given, and the site is started last.
 */
namespace Setup.Platform.IIS;

/// <summary>
/// Creates or updates the instance's IIS site and its application pool through <c>appcmd.exe</c>, and
/// binds the certificate to the HTTPS port with <c>netsh http</c>.
/// </summary>
public sealed class IisSiteConfigurator
{
    public sealed record IisSiteSpec(
        string SiteName,
        string AppPoolName,
        string PhysicalPath,
        int HttpPort,
        int? HttpsPort,
        string? HostName,
        string BindingProtocol,
        string AppPoolIdentityType,
        string? CertificateThumbprint);

    private static string AppCmd => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "appcmd.exe");

    public void CreateOrUpdate(IisSiteSpec spec)
    {
        // ASP.NET Core runs out of process behind the module: the pool loads no CLR.
        var poolExists = PlatformProcess.Run(AppCmd, "list", "apppool", "/name:" + spec.AppPoolName).ExitCode == 0;
        // The same arguments serve both add and set, so an existing pool is updated to the spec
        // rather than recreated.
        PlatformProcess.Check(AppCmd, poolExists ? "set" : "add", "apppool", "/name:" + spec.AppPoolName,
            "/managedRuntimeVersion:", "/processModel.identityType:" + spec.AppPoolIdentityType);

        var host = spec.HostName ?? string.Empty;
        var bindings = $"{(string.IsNullOrEmpty(spec.BindingProtocol) ? "http" : spec.BindingProtocol)}/*:{spec.HttpPort}:{host}";
        if (spec.HttpsPort is int httpsPort) bindings += $",https/*:{httpsPort}:{host}";
        var siteExists = PlatformProcess.Run(AppCmd, "list", "site", "/name:" + spec.SiteName).ExitCode == 0;
        if (siteExists)
        {
            PlatformProcess.Check(AppCmd, "set", "site", "/site.name:" + spec.SiteName, "/bindings:" + bindings);
            // The trailing slash names the site's root virtual directory, which is pointed at the
            // spec's physical path.
            PlatformProcess.Check(AppCmd, "set", "vdir", spec.SiteName + "/", "/physicalPath:" + spec.PhysicalPath);
        }
        else
        {
            PlatformProcess.Check(AppCmd, "add", "site", "/name:" + spec.SiteName, "/bindings:" + bindings, "/physicalPath:" + spec.PhysicalPath);
        }
        // Runs after both branches, so a new or an existing site's root application ends up in the
        // spec's pool.
        PlatformProcess.Check(AppCmd, "set", "app", spec.SiteName + "/", "/applicationPool:" + spec.AppPoolName);

        if (spec.HttpsPort is int port && !string.IsNullOrWhiteSpace(spec.CertificateThumbprint))
        {
            // An sslcert binding needs both an HTTPS port and a non-blank thumbprint; when either
            // is missing, no netsh call is made. The endpoint covers every IPv4 address on that
            // port.
            var endpoint = "ipport=0.0.0.0:" + port;
            // Any earlier binding on the port is removed first, and the result is ignored, so the
            // add below does not collide with it.
            PlatformProcess.Run("netsh", "http", "delete", "sslcert", endpoint);
            // appid is a fresh GUID on every run; certstorename=MY is the personal store in which
            // the thumbprint is looked up.
            PlatformProcess.Check("netsh", "http", "add", "sslcert", endpoint, "certhash=" + spec.CertificateThumbprint,
                "appid={" + Guid.NewGuid() + "}", "certstorename=MY");
        }
        // The result of the start command is not checked.
        PlatformProcess.Run(AppCmd, "start", "site", "/site.name:" + spec.SiteName);
    }
}
