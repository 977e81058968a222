namespace Setup.Platform.Mac;

/// <summary>
/// The sudoers rule that lets the service account start, stop and reload its own instance's launchd jobs
/// (console-driven service control and self-update) and nothing else.
/// </summary>
public static class LorsalinSudoersRule
{
    /// <summary>sudo skips files in sudoers.d whose name has a dot, so the instance name is reduced to [A-Za-z0-9_-].</summary>
    public static string RulePath(string instanceName) =>
        "/etc/sudoers.d/lorsalin-" + new string(instanceName.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>Writes the rule, has <c>visudo</c> check it, and only then puts it in place; returns its path.</summary>
    public static string Provision(string account, string instanceName, IEnumerable<string> labels, Action<string> log)
    {
        var commands = labels.SelectMany(label => new[]
        {
            "/bin/launchctl kickstart -k system/" + label,
            "/bin/launchctl bootout system/" + label,
            "/bin/launchctl bootstrap system " + LaunchdPaths.PlistPath(label),
        });
        var path = RulePath(instanceName);
        var staged = Path.Combine(Path.GetTempPath(), Path.GetFileName(path) + "-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllText(staged,
                $"# Lorsalin instance '{instanceName}': {account} may control its own launchd jobs.\n" +
                $"{account} ALL=(root) NOPASSWD: {string.Join(", ", commands)}\n");
            File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.GroupRead);
            PlatformProcess.Check("visudo", "-cf", staged);
            File.Move(staged, path, overwrite: true);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.GroupRead);
        }
        finally
        {
            File.Delete(staged);
        }
        log($"[privilege] sudoers rule checked by visudo and installed: {path}");
        return path;
    }
}
