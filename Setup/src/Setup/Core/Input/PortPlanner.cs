using System.Globalization;
using Setup.Platform.Net;

namespace Setup.Core.Input;

/// <summary>
/// Step 5 of <see cref="InstallInputResolver"/>: the ports the deploy step binds, per product —
/// the Application.Service gate and management ports, the Workflow.Service port and the Web.Portal
/// HTTP port. Each is asked (when someone is there to ask, up to three times) with its current
/// value as default, then checked: a TCP port, not one already planned, and free on this machine
/// (<see cref="PortUtil"/>). A port held while an installation of the same name exists under the
/// install directory is taken as that installation's own; the web port may be held by IIS/nginx.
/// </summary>
public static class PortPlanner
{
    public const int DefaultAppPort = 5005;
    public const int DefaultMgmtPort = 56568;
    public const int DefaultWorkflowPort = 5006;
    public const int DefaultWebPort = 80;

    private const int MaxPromptRounds = 3;

    public static bool Resolve(InstallationOptions options, IInstallInputSource source,
                               out IEnumerable<InstallInputError> errors, IProgress<string>? log = null)
    {
        var failures = new List<InstallInputError>();
        var planned = new List<(string Label, int Port)>();
        var existing = options.InstanceName is null ? null : ExistingInstallProbe.Detect(options.InstallDir, options.InstanceName);

        int Plan(string field, string label, int current, bool webFront)
        {
            InstallInputError? problem = null;
            int port = current;
            for (int round = 0; round < (source.CanPrompt ? MaxPromptRounds : 1); round++)
            {
                port = current;
                if (source.CanPrompt)
                {
                    string? asked = source.Ask(label, current.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrWhiteSpace(asked) &&
                        !int.TryParse(asked.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port)) port = 0;
                }
                problem = Check(field, label, port, webFront, planned, existing, log);
                if (problem is null) break;
                log?.Report($"[input] {problem.Message}");
            }
            if (problem is null) planned.Add((label, port));
            else failures.Add(problem);
            return port;
        }

        options.AppPort = Plan("appPort", "Application (gate) port", options.AppPort, false);
        options.MgmtPort = Plan("mgmtPort", "Management port", options.MgmtPort, false);
        options.WorkflowPort = Plan("workflowPort", "Workflow port", options.WorkflowPort, false);
        options.WebPort = Plan("webPort", "Web port", options.WebPort, true);

        errors = failures;
        return failures.Count == 0;
    }

    private static InstallInputError? Check(string field, string label, int port, bool webFront,
                                            List<(string Label, int Port)> planned, ExistingInstall? existing,
                                            IProgress<string>? log)
    {
        if (port is < 1 or > 65_535)
            return new(field, InstallInputErrorCodes.InvalidPort, $"{label} {port} is not a TCP port (1-65535).");

        var taken = planned.FirstOrDefault(p => p.Port == port);
        if (taken.Label is not null)
            return new(field, InstallInputErrorCodes.PortDuplicate, $"{label} {port} is already the {taken.Label.ToLowerInvariant()}.");

        PortOwnershipVerdict verdict;
        string? bindError = null;
        try
        {
            verdict = !PortUtil.IsPortAvailable(port)
                ? existing is null ? PortOwnershipVerdict.Foreign : PortOwnershipVerdict.OwnedByRunningInstall
                : PortUtil.TryBindTcp(port, out bindError) ? PortOwnershipVerdict.Free : PortOwnershipVerdict.Foreign;
        }
        catch (Exception ex)
        {
            return new(field, InstallInputErrorCodes.PortInventoryUnavailable,
                $"The listening ports of this machine could not be read to check {label.ToLowerInvariant()} {port} ({ex.Message}).");
        }

        if (verdict == PortOwnershipVerdict.OwnedByRunningInstall)
            log?.Report($"[input] {label} {port} is in use; kept for the existing installation '{existing!.InstanceName}'.");
        else if (verdict == PortOwnershipVerdict.Foreign && webFront)
            log?.Report($"[input] {label} {port} is in use — assuming IIS/nginx owns it.");
        else if (verdict == PortOwnershipVerdict.Foreign)
            return new(field, InstallInputErrorCodes.PortInUse,
                $"{label} {port} is already in use on this machine{(bindError is null ? "" : $" ({bindError})")}.");
        return null;
    }
}
