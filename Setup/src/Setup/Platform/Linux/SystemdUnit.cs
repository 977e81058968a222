/*
 * Writes one systemd unit for a service spec and runs daemon-reload. When AutoStart is set, it
 * also enables the unit and then starts it, or restarts it if it is already active. Render builds
 * the unit text: ExecStart comes from the registrar's host command with each word quoted, and
 * optional directives are written only when their values are not blank.
 */
using System.Text;

namespace Setup.Platform.Linux;

/// <summary>
/// The systemd side of <see cref="ServiceRegistrar"/>: one unit file per host under
/// <c>/etc/systemd/system</c>, loaded and started through systemctl.
/// </summary>
internal static class SystemdUnit
{
    public const string UnitDirectory = "/etc/systemd/system";

    public static void Install(ServiceRegistrar.ServiceSpec spec, IProgress<string>? progress)
    {
        // For example, Name "app" gives the unit app.service at /etc/systemd/system/app.service.
        var unit = spec.Name + ".service";
        var path = Path.Combine(UnitDirectory, unit);
        // Any existing unit file of the same name is overwritten.
        File.WriteAllText(path, Render(spec));
        progress?.Report($"[svc] systemd unit written: {path}");
        // daemon-reload runs before enable and start so that systemd reads the rewritten file; it
        // runs even when AutoStart is off.
        PlatformProcess.Check("systemctl", "daemon-reload");
        // Without AutoStart the unit is only written and loaded, never enabled or started.
        if (!spec.AutoStart) return;
        PlatformProcess.Check("systemctl", "enable", unit);
        // A unit already running is restarted so the rewritten unit and config take effect.
        var active = PlatformProcess.Run("systemctl", "is-active", "--quiet", unit).ExitCode == 0;
        PlatformProcess.Check("systemctl", active ? "restart" : "start", unit);
        progress?.Report($"[svc] {unit} enabled and {(active ? "restarted" : "started")}");
    }

    private static string Render(ServiceRegistrar.ServiceSpec spec)
    {
        // WorkingDirectory has % doubled so systemd does not read it as a specifier; the
        // Description comment line and DisplayName are written unchanged.
        var text = new StringBuilder()
            .Append("# ").Append(spec.Description).Append('\n')
            .Append("[Unit]\nDescription=").Append(spec.DisplayName).Append('\n')
            .Append("After=network-online.target\nWants=network-online.target\n\n[Service]\nType=simple\n")
            .Append("ExecStart=").AppendJoin(' ', ServiceRegistrar.HostCommand(spec).Select(Quote)).Append('\n')
            .Append("WorkingDirectory=").Append(spec.WorkingDirectory.Replace("%", "%%")).Append('\n');
        Line(text, "User", spec.SystemUser);
        // The whole Arguments string goes into one Environment= line with % doubled; blank
        // arguments leave the line out.
        Line(text, "Environment", spec.Arguments.Replace("%", "%%"));
        // Restart on failure after a 5-second delay is written for every unit.
        text.Append("Restart=on-failure\nRestartSec=5\n");
        Line(text, "MemoryHigh", spec.MemoryHigh);
        Line(text, "MemoryMax", spec.MemoryMax);
        // Timeouts are written as whole seconds; a null value writes no line, so systemd's
        // defaults apply.
        Line(text, "TimeoutStopSec", spec.StopTimeoutSeconds?.ToString());
        Line(text, "TimeoutStartSec", spec.StartTimeoutSeconds?.ToString());
        return text.Append("SyslogIdentifier=").Append(spec.Name)
            .Append("\n\n[Install]\nWantedBy=multi-user.target\n").ToString();
    }

    private static void Line(StringBuilder text, string key, string? value)
    {
        // A null, empty or whitespace value drops the directive instead of writing an empty
        // assignment.
        if (!string.IsNullOrWhiteSpace(value)) text.Append(key).Append('=').Append(value).Append('\n');
    }

    /// <summary>One ExecStart word: quoted, with systemd's specifier (%) and variable ($) signs escaped.</summary>
    private static string Quote(string word) =>
        "\"" + word.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("%", "%%").Replace("$", "$$") + "\"";
}
