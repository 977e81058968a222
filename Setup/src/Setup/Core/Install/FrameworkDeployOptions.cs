namespace Setup.Core.Install;

/// <summary>
/// What <see cref="FrameworkDeployer"/> needs to register one instance's hosts: where the install
/// lives, the ports chosen for it, the account the hosts run as and the web front chosen.
/// </summary>
public sealed class FrameworkDeployOptions
{
    public string InstallPath { get; set; } = string.Empty;
    public string InstanceName { get; set; } = "Default";

    /// <summary>Account the hosts run as on Unix (empty: root). macOS uses its role account.</summary>
    public string ServiceUser { get; set; } = OperatingSystem.IsMacOS() ? "_lorsalin" : "lorsalin";

    public bool IsMainInstance { get; set; }
    public string Environment { get; set; } = "Production";
    public string? MainSite { get; set; }
    public int AppPort { get; set; }
    public int MgmtPort { get; set; }
    public int WorkflowPort { get; set; }

    /// <summary>Kestrel bind address of the Application Service; 127.0.0.1 when unset.</summary>
    public string? AppServiceBindAddress { get; set; }

    /// <summary>Host file names: <c>*Exe</c> on Windows, the apphost <c>*Bin</c> elsewhere.</summary>
    public string ApplicationServiceExe { get; set; } = "Lorsalin.Application.Service.exe";
    public string ApplicationServiceBin { get; set; } = "Lorsalin.Application.Service";
    public string WorkflowServiceExe { get; set; } = "Lorsalin.Workflow.Service.exe";
    public string WorkflowServiceBin { get; set; } = "Lorsalin.Workflow.Service";
    public string WebPortalExe { get; set; } = "Lorsalin.Web.Portal.exe";
    public string WebPortalBin { get; set; } = "Lorsalin.Web.Portal";

    public string? FederationMainServiceUrl { get; set; }
    public string? FederationNodeFingerprint { get; set; }
    public string? UpdateStoreBaseUrl { get; set; }
    public string? UpdateStorePublicKeyBase64 { get; set; }
    public string? LicensingPublicKeyPem { get; set; }

    /// <summary>First port probed for the Update Service's three ports (5100 when unset).</summary>
    public int? UpdateServicePortStart { get; set; }

    public int WebPortalHttpPort { get; set; } = 80;
    public int? WebPortalHttpsPort { get; set; }
    public string? WebPortalHostName { get; set; }

    /// <summary>First loopback port probed for the Web.Portal Kestrel host (5080 when unset).</summary>
    public int? WebPortalKestrelPort { get; set; }

    public bool EnableIis { get; set; }
    public string? IisCertificateThumbprint { get; set; }
    public bool IisUseSelfSignedCert { get; set; }

    /// <summary>Workstation profile (<c>--web-server none</c>): no reverse proxy in front of Web.Portal.</summary>
    public bool IsWebServerNone { get; set; }
    public string? NginxCertificatePath { get; set; }
    public string? NginxCertificateKeyPath { get; set; }
    public bool NginxUseCertbot { get; set; }
    public string? CertbotEmail { get; set; }

    public string ResolveApplicationServiceName() => HostServiceName("application");
    public string ResolveWorkflowServiceName() => HostServiceName("workflow");
    public string ResolveWebPortalServiceName() => HostServiceName("webportal");
    public string ResolveUpdateServiceName() => HostServiceName("update");
    public string ResolveIisSiteName() => "Lorsalin-" + InstanceName;
    public string ResolveIisAppPoolName() => "Lorsalin-" + InstanceName + "-Pool";

    /// <summary>Per-instance service name (systemd unit, launchd label, SCM service), so instances never collide.</summary>
    private string HostServiceName(string host) => $"lorsalin-{InstanceName}-{host}";
}
