/*
 * Runs the built Setup program as a child process with standard input closed, against a stub
 * server serving the repository's stubs/content folder. It then checks what the program left on
 * disk and in its logs. The repository's stubs folder comes first on PATH, so systemctl calls are
 * written to a log under the temp root. Unit files still land in /etc/systemd/system, which needs
 * root. The class is kept off Windows and in the SystemServices collection, whose tests xUnit runs
 * one at a time. Each instance uses a random instance name, and DisposeAsync deletes that name's
 * units, the service user and the temp root.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Lorsalin.Stubs;
using static Lorsalin.Tests.TestFiles;

namespace Lorsalin.Tests;

/// <summary>
/// The installer program run as the README runs it: the built Setup, silent (standard input redirected), as root with
/// stubs/ first on PATH, against the stand-in (stubs/content) started here. Each test removes the units and user it caused.
/// </summary>
[UnsupportedOSPlatform("windows")]
[Collection("SystemServices")]
public sealed class InstallerEndToEndTests : IAsyncLifetime
{
    /// <summary>
    /// The installer creates this service user, and DisposeAsync removes it.
    /// </summary>
    private const string ServiceUser = "lrse2etest";
    /// <summary>Where Setup built the program: its own output folder, of the same configuration as this test's.</summary>
    private static readonly string ProgramDir = Path.Combine(Repo, "Setup", Path.GetRelativePath(Path.Combine(Repo, "tests"), AppContext.BaseDirectory));
    private readonly string _root = Directory.CreateTempSubdirectory("e2e-").FullName;
    /// <summary>
    /// Eight hex characters of a new GUID keep unit names apart per test, so the cleanup glob
    /// touches only this test's units.
    /// </summary>
    private readonly string _instance = "e2e" + Guid.NewGuid().ToString("N")[..8];
    private StubServer _stub = null!;

    public async Task InitializeAsync() => _stub = await StubServer.StartAsync(Path.Combine(Repo, "stubs", "content"));

    public async Task DisposeAsync()
    {
        await _stub.DisposeAsync();
        foreach (var unit in Directory.GetFiles("/etc/systemd/system", $"lorsalin-{_instance}-*.service")) File.Delete(unit);
        // The exit code is not checked, so cleanup continues when the user was never created.
        Process.Start("userdel", ServiceUser).WaitForExit();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task MainInstall_LaysOutProvisionsRegistersAndInstallsTheGrantedBaseApp()
    {
        var instanceId = Guid.NewGuid().ToString();
        // Grants the app to this instance id on the stub server, so the installer finds a granted
        // base app to install.
        _stub.Grant(instanceId, "CRPortal");

        var (exit, output) = await Setup("--Store:InstanceId=" + instanceId, "--Store:InstanceToken=e2e-token");

        Assert.True(exit == 0, output);
        var instanceRoot = Path.Combine(_root, "install", "Apps", "Instance", _instance);
        Assert.True(Directory.Exists(Path.Combine(instanceRoot, "Version", "Current", "Nugets", "NugetLibs", "Lorsalin.Gate", "1.0.0")));
        Assert.True(File.Exists(Path.Combine(instanceRoot, "Sites", "localhost", "settings.xml")));
        Assert.True(Directory.Exists(Path.Combine(instanceRoot, "Applications", "CRPortal", "1.0.0")));
        // Each line is one systemctl invocation recorded through SYSTEMCTL_STUB_LOG.
        var calls = File.ReadAllLines(Path.Combine(_root, "systemctl.log"));
        foreach (var host in new[] { "application", "workflow", "webportal" })
            Assert.Contains($"start lorsalin-{_instance}-{host}.service", calls);
        Assert.Contains($"User={ServiceUser}", File.ReadAllText($"/etc/systemd/system/lorsalin-{_instance}-application.service"));
        var logs = Path.Combine(ProgramDir, "logs");
        // The two log files carry today's UTC date in different formats.
        Assert.Contains(_instance, File.ReadAllText(Path.Combine(logs, $"setup-{DateTime.UtcNow:yyyyMMdd}.log")));
        // Read opens the file with shared write access, so a log still held open for writing can
        // be read.
        Assert.Contains(_instance, Read(Path.Combine(logs, $"app-{DateTime.UtcNow:yyyy-MM-dd}.log")));
    }

    [Fact]
    public async Task SecondaryInstall_RegistersWithTheMainAndShowsItsNodeId()
    {
        // The node's base URL is passed explicitly rather than left for the program to work out.
        var (exit, output) = await Setup("--main-url", _stub.BaseUrl, "--Federation:NodeBaseUrl=http://127.0.0.1:56568");

        Assert.True(exit == 0, output);
        // Thirty-six characters of hex digits and dashes match a GUID in its standard text form.
        Assert.Matches($"registered with MAIN {_stub.BaseUrl}: NodeId=[0-9a-f-]{{36}} Status=Pending", output);
    }

    /// <summary>Runs the built installer with this test's instance, folder, service user and stand-in; its exit code and output.</summary>
    private async Task<(int Exit, string Output)> Setup(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The fixed arguments come first and the test's own arguments after them, binding the run
        // to this test's folder, instance, user and server.
        foreach (var arg in new[] { Path.Combine(ProgramDir, "Setup.dll"), "--install-dir", Path.Combine(_root, "install"),
                     "--instance-name", _instance, "--service-user", ServiceUser, "--web-server", "none",
                     "--Store:BaseUrl=" + _stub.BaseUrl, "--Store:PublicKeyBase64=" + _stub.StorePublicKeyBase64,
                     "--Feed:AnonymousBaseUrl=" + _stub.BaseUrl + "/feed" }.Concat(args))
            start.ArgumentList.Add(arg);
        // A colon joins PATH entries on Unix, and stubs goes first so its systemctl is found
        // before the system's.
        start.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.Environment["SYSTEMCTL_STUB_LOG"] = Path.Combine(_root, "systemctl.log");
        start.Environment["SYSTEMCTL_STUB_STATE"] = Path.Combine(_root, "systemctl-state");
        using var process = Process.Start(start)!;
        // Closing standard input at once gives the program end of input, so it runs without
        // answers, as a silent install.
        process.StandardInput.Close();
        // Both streams are read while the process runs, so neither pipe can fill up and block the
        // child before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output + await error);
    }

    private static string Read(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
