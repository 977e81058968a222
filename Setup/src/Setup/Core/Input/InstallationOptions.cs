namespace Setup.Core.Input;

/// <summary>
/// The install-time parameters <see cref="InstallInputResolver"/> resolves. The program fills
/// what the command line states; the resolver asks for or defaults the rest.
/// </summary>
public sealed class InstallationOptions
{
    public string? InstallDir { get; set; }

    /// <summary>The directory was stated as a parameter: it is validated once, never asked.</summary>
    public bool InstallDirExplicit { get; set; }

    public bool IsMainInstance { get; set; }

    public string? Environment { get; set; }

    public string? InstanceName { get; set; }

    public string? MainInstanceUrl { get; set; }

    /// <summary>Application.Service gate port (the deploy step's AppPort).</summary>
    public int AppPort { get; set; } = PortPlanner.DefaultAppPort;

    /// <summary>Application.Service management port (MgmtPort).</summary>
    public int MgmtPort { get; set; } = PortPlanner.DefaultMgmtPort;

    /// <summary>Workflow.Service port (WorkflowPort).</summary>
    public int WorkflowPort { get; set; } = PortPlanner.DefaultWorkflowPort;

    /// <summary>Web.Portal HTTP port behind IIS/nginx (WebPortalHttpPort).</summary>
    public int WebPort { get; set; } = PortPlanner.DefaultWebPort;
}
