using System.Globalization;

namespace Setup.Core.Input;

/// <summary>
/// The install-time parameters <see cref="InstallInputResolver"/> resolves. The program fills
/// what the command line states (<see cref="FromArgs"/>); the resolver asks for or defaults the rest.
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

    /// <summary>
    /// Options as the flags state them: <c>--install-dir</c>, <c>--main</c>, <c>--environment</c>,
    /// <c>--instance-name</c>, <c>--main-url</c>, <c>--app-port</c>, <c>--mgmt-port</c>,
    /// <c>--workflow-port</c>, <c>--web-port</c> (<c>--flag value</c> or <c>--flag=value</c>);
    /// other flags are left to the caller. A port that is not a number reads as 0 (refused later).
    /// </summary>
    /// <param name="environmentPreset">Whether <c>--environment</c> was given (pass it to the resolver).</param>
    public static InstallationOptions FromArgs(IReadOnlyList<string> args, out bool environmentPreset)
    {
        var options = new InstallationOptions();
        environmentPreset = false;
        for (int i = 0; i < args.Count; i++)
        {
            string name = args[i];
            string? inline = null;
            int eq = name.IndexOf('=');
            if (name.StartsWith("--", StringComparison.Ordinal) && eq > 0) (name, inline) = (name[..eq], name[(eq + 1)..]);

            string Value() => inline ?? (i + 1 < args.Count ? args[++i] : string.Empty);
            static int Port(string v) => int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0;

            switch (name.ToLowerInvariant())
            {
                case "--main": options.IsMainInstance = true; break;
                case "--install-dir": options.InstallDir = Value(); options.InstallDirExplicit = true; break;
                case "--environment": options.Environment = Value(); environmentPreset = true; break;
                case "--instance-name": options.InstanceName = Value(); break;
                case "--main-url": options.MainInstanceUrl = Value(); break;
                case "--app-port": options.AppPort = Port(Value()); break;
                case "--mgmt-port": options.MgmtPort = Port(Value()); break;
                case "--workflow-port": options.WorkflowPort = Port(Value()); break;
                case "--web-port": options.WebPort = Port(Value()); break;
            }
        }
        return options;
    }
}
