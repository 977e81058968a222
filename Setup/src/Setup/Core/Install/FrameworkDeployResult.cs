namespace Setup.Core.Install;

/// <summary>
/// Outcome of <see cref="FrameworkDeployer.DeployAsync"/>: the hosts registered, and the warnings and
/// unmet Web.Portal prerequisites reported beside <see cref="Success"/>.
/// </summary>
public sealed class FrameworkDeployResult
{
    public bool Success { get; set; }
    public List<string> DeployedHosts { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> PrerequisiteFailures { get; } = new();
}
