namespace Setup.Core.Diagnostics;

/// <summary>
/// Captured-moment state of the install and the just-launched Node child, used to explain a failed probe
/// (port, instance, install directory, service unit, child log and the last probe error).
/// </summary>
public sealed class InstallDiagnosticsContext
{
    /// <summary>
    /// Holds a snapshot taken when the failure is explained; init-only, so it does not follow later
    /// changes.
    /// </summary>
    public int ManagementPort { get; init; }
    public string InstanceName { get; init; } = "";
    public string InstallDir { get; init; } = "";
    /// <summary>
    /// These three have no initialiser, unlike the strings above, so they are null unless set.
    /// </summary>
    public string ServiceUnitName { get; init; }
    public string ChildLogPath { get; init; }
    public string LastProbeError { get; init; }
    public bool IsWindows { get; init; }
}
