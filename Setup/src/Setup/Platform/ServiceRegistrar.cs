using Setup.Platform.Linux;
using Setup.Platform.Mac;

namespace Setup.Platform;

/// <summary>
/// Registers a host as an OS service: a systemd unit on Linux, a launchd daemon on macOS, an SCM
/// service (sc.exe) on Windows.
/// </summary>
public sealed class ServiceRegistrar(IProgress<string>? progress)
{
    /// <summary>
    /// One host. <see cref="Arguments"/> is its environment as quoted <c>NAME=value</c> assignments (the
    /// shape of a systemd <c>Environment=</c> line); a <c>.dll</c> <see cref="BinaryPath"/> runs under dotnet.
    /// </summary>
    public sealed record ServiceSpec(
        string Name,
        string DisplayName,
        string Description,
        string BinaryPath,
        string WorkingDirectory,
        string? SystemUser,
        string Arguments,
        bool AutoStart)
    {
        public string? MemoryHigh { get; init; }
        public string? MemoryMax { get; init; }
        public int? StopTimeoutSeconds { get; init; }
        public int? StartTimeoutSeconds { get; init; }
    }

    /// <summary>Writes (or rewrites) the service definition, loads it and, with AutoStart, enables and (re)starts it.</summary>
    public void Install(ServiceSpec spec)
    {
        if (OperatingSystem.IsWindows()) InstallWindowsService(spec);
        else if (OperatingSystem.IsMacOS()) LaunchdJob.Install(spec, progress);
        else SystemdUnit.Install(spec, progress);
    }

    /// <summary>Creates the system account (and its group) unless it exists; done when this returns.</summary>
    public static Task EnsureSystemUserExistsAsync(string user)
    {
        if (PlatformProcess.Run("id", "-u", user).ExitCode != 0)
        {
            var shell = File.Exists("/usr/sbin/nologin") ? "/usr/sbin/nologin" : "/sbin/nologin";
            PlatformProcess.Check("useradd", "--system", "--user-group", "--no-create-home",
                "--home-dir", "/nonexistent", "--shell", shell, user);
        }
        return Task.CompletedTask;
    }

    /// <summary><c>chown -R</c> to the account and its primary group; nothing for an empty account (root) or on Windows.</summary>
    public static void ChownRecursive(string? user, string path)
    {
        if (OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(user)) return;
        // GNU chown reads "user:" as the user's login group; BSD chown needs the group named.
        var owner = OperatingSystem.IsMacOS() ? user + ":" + MacServiceAccount.ReadPrimaryGroupName(user) : user + ":";
        PlatformProcess.Check("chown", "-R", owner, path);
    }

    /// <summary>The command line that starts the host.</summary>
    internal static string[] HostCommand(ServiceSpec spec) =>
        spec.BinaryPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? [PlatformProcess.FindTool("dotnet", "/usr/share/dotnet/dotnet", "/usr/local/share/dotnet/dotnet") ?? "dotnet", spec.BinaryPath]
            : [spec.BinaryPath];

    private void InstallWindowsService(ServiceSpec spec)
    {
        var binPath = string.Join(' ', HostCommand(spec).Select(part => "\"" + part + "\""));
        var exists = PlatformProcess.Run("sc.exe", "query", spec.Name).ExitCode == 0;
        if (exists)
        {
            PlatformProcess.Run("sc.exe", "stop", spec.Name);
            for (var waited = 0; waited < (spec.StopTimeoutSeconds ?? 30)
                 && !PlatformProcess.Run("sc.exe", "query", spec.Name).Output.Contains("STOPPED"); waited++)
            {
                Thread.Sleep(1000);
            }
        }
        PlatformProcess.Check("sc.exe", exists ? "config" : "create", spec.Name, "binPath=", binPath,
            "start=", spec.AutoStart ? "auto" : "demand", "DisplayName=", spec.DisplayName);
        PlatformProcess.Check("sc.exe", "description", spec.Name, spec.Description);
        progress?.Report($"[svc] SCM service {(exists ? "updated" : "created")}: {spec.Name} → {binPath}");
        if (spec.AutoStart) PlatformProcess.Check("sc.exe", "start", spec.Name);
    }
}
