/*
 * Runs the framework deployer as root against a real install and checks what it leaves on the
 * machine: systemd unit files, an nginx site, generated appsettings, a service user and file
 * ownership. The constructor puts the repository's stubs directory first on PATH, so systemctl
 * calls go to a script that appends each command to a per-test log. LayOut publishes releases to a
 * stub store server and runs the framework installer. Deploy hands the resulting options and
 * extracted roots to FrameworkDeployer. Tests then read the unit files, that log and the configs.
 * Dispose removes everything the instance name or the service user produced.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Lorsalin.Stubs;
using Setup.Core.Errors;
using Setup.Core.Install;
using Setup.Platform.Net;
using static Lorsalin.Tests.TestFiles;

namespace Lorsalin.Tests;

/// <summary>
/// FrameworkDeployer on this machine, as root, over an install the framework install laid out from the
/// Store stand-in: stubs/systemctl first on PATH, Debian's nginx. Each test uses its own instance name and removes
/// the unit files, nginx site and service user it caused.
/// </summary>
[UnsupportedOSPlatform("windows")]
[Collection("SystemServices")]
public sealed class DeployTests : IDisposable
{
    /// <summary>
    /// One fixed account name is shared by every test, so the tests rely on the SystemServices
    /// collection to run one at a time; each test deletes the account before and after.
    /// </summary>
    private const string ServiceUser = "lrsdeploytest";
    private readonly string _root = Directory.CreateTempSubdirectory("deploytests-").FullName;
    /// <summary>
    /// "dt" plus eight hex characters keeps unit, site and directory names unique per test and
    /// short.
    /// </summary>
    private readonly string _instance = "dt" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _log;

    public DeployTests()
    {
        var stubs = Path.Combine(Repo, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "/usr/sbin:/usr/bin:/sbin:/bin";
        // The prefix check keeps PATH from gaining another stubs entry each time a test class
        // instance is built in the same process.
        if (!path.StartsWith(stubs + ":")) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        _log = Path.Combine(_root, "systemctl.log");
        // The systemctl stub reads these two variables, so its command log and state live under
        // this test's temporary root and disappear with it.
        Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_LOG", _log);
        Environment.SetEnvironmentVariable("SYSTEMCTL_STUB_STATE", Path.Combine(_root, "systemctl-state"));
        // Removes an account left behind by an interrupted run; the exit code is ignored because
        // the account usually does not exist.
        Run("userdel", ServiceUser);
    }

    public void Dispose()
    {
        // The glob matches every host's unit for this instance, whichever ones the deployer got to
        // write.
        foreach (var unit in Directory.GetFiles("/etc/systemd/system", $"lorsalin-{_instance}-*.service")) File.Delete(unit);
        File.Delete($"/etc/nginx/sites-enabled/lorsalin-{_instance}.conf");
        File.Delete($"/etc/nginx/sites-available/lorsalin-{_instance}.conf");
        // Cleanup order matters: units and site go first, then the account, then the temporary
        // tree with the install it owned.
        Run("userdel", ServiceUser);
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task WebServerNone_RegistersHosts_WritesConfigs_HandsTreeToServiceUser()
    {
        var install = await LayOut(frameworkVersion: true);
        var options = install.Options;
        options.IsWebServerNone = true;

        var result = await Deploy(install);

        Assert.True(result.Success);
        // The log holds one systemctl command per line, so exact-line Contains checks below match
        // whole commands.
        var log = File.ReadAllLines(_log);
        foreach (var host in new[] { "application", "workflow" })
        {
            var unit = Unit(host);
            Assert.Contains($"User={ServiceUser}", unit);
            Assert.Contains("Environment=ASPNETCORE_ENVIRONMENT=Production", unit);
            Assert.Contains("MemoryMax=4G", unit);
            Assert.Contains($"enable lorsalin-{_instance}-{host}.service", log);
            Assert.Contains($"start lorsalin-{_instance}-{host}.service", log);
        }
        // The Update Service: registered, not enabled; the apphost is not executable, so its DLL runs under dotnet.
        var update = Unit("update");
        // Both paths are quoted because the DLL sits under a directory whose name contains a
        // space.
        Assert.Matches("ExecStart=\"/[^\"]*dotnet\" \"[^\"]*/Services/Update Service/Lorsalin.Application.Service.dll\"", update);
        Assert.Contains("TimeoutStopSec=300", update);
        // Only the enable command is ruled out for the update unit; registering it still triggers
        // the daemon-reload checked next.
        Assert.DoesNotContain(log, line => line.StartsWith("enable") && line.Contains("-update"));
        Assert.Contains("daemon-reload", log);
        Assert.Contains("ASPNETCORE_URLS=http://127.0.0.1:", Unit("webportal"));
        Assert.False(File.Exists($"/etc/nginx/sites-available/lorsalin-{_instance}.conf"));

        var app = Config(options, "Application Service");
        // The Kestrel URL is built from AppPort (45101) and the management UI port from MgmtPort
        // (45102), both set in LayOut.
        Assert.Equal("http://127.0.0.1:45101", (string?)app["Kestrel"]!["Endpoints"]!["Http"]!["Url"]);
        Assert.Equal(45102, (int?)app["Settings"]!["Mode"]!["Management"]!["UIPort"]);
        // Keys the package ships and the install gives no value for stay as shipped.
        Assert.Equal("shipped-key", (string?)app["Update"]!["StorePublicKeyBase64"]);
        Assert.Equal("shipped-pem", (string?)app["Licensing"]!["PublicKeyPem"]);
        var workflow = Config(options, "Workflow Service");
        Assert.Equal("http://127.0.0.1:45103", (string?)workflow["Kestrel"]!["Endpoints"]!["Http"]!["Url"]);
        // The workflow service is pointed at the application service's port, not its own 45103.
        Assert.Equal("http://127.0.0.1:45101", (string?)workflow["Settings"]!["ApplicationServiceUrl"]);

        // id exits with 0 only when the account exists, so this proves the deployer created it.
        Assert.Equal(0, Run("id", "-u", ServiceUser).ExitCode);
        var instanceRoot = Path.Combine(options.InstallPath, "Apps", "Instance", _instance);
        // stat's %U format prints the owning user name, which Run returns trimmed.
        Assert.Equal(ServiceUser, Run("stat", "-c", "%U", Path.Combine(instanceRoot, "Version", "instance.json")).Output);
        Assert.Equal(ServiceUser, Run("stat", "-c", "%U", Path.Combine(instanceRoot, "Logs")).Output);
    }

    [Fact]
    public async Task Nginx_SiteAcceptedByNginx_KestrelPortTakenMovesToNextFree()
    {
        var install = await LayOut(frameworkVersion: true);
        var options = install.Options;
        // Port 0 makes the OS pick a free port; keeping the listener open holds that port occupied
        // while Deploy runs.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var basePort = ((IPEndPoint)taken.LocalEndpoint).Port;
        options.WebPortalKestrelPort = basePort;
        options.WebPortalHttpPort = FreePort();

        var result = await Deploy(install);

        // The expected port is found with the same availability check over the 19 ports above the
        // taken one, so it matches whatever else happens to be busy on the machine.
        var moved = Enumerable.Range(basePort + 1, 19).First(PortUtil.IsPortAvailable);
        Assert.Contains($"\"ASPNETCORE_URLS=http://127.0.0.1:{moved}\"", Unit("webportal"));
        Assert.Contains($"nginx:lorsalin-{_instance}", result.DeployedHosts);
        var site = File.ReadAllText($"/etc/nginx/sites-enabled/lorsalin-{_instance}.conf");
        Assert.Contains($"listen {options.WebPortalHttpPort};", site);
        Assert.Contains($"proxy_pass http://127.0.0.1:{moved};", site);
        // nginx -t validates the whole configuration, including the site just written to
        // sites-enabled.
        Assert.Equal(0, Run("nginx", "-t").ExitCode);
        Assert.Contains("reload-or-restart nginx", File.ReadAllLines(_log));
    }

    [Fact]
    public async Task KestrelPortRange_AllTaken_AbortsWithPortOccupied()
    {
        var install = await LayOut(frameworkVersion: true);
        var options = install.Options;
        options.IsWebServerNone = true;
        // Twenty consecutive ports are held, the base and the 19 after it, so no port the previous
        // test could move to is left free.
        var listeners = TakeRange(20, out var basePort);
        try
        {
            options.WebPortalKestrelPort = basePort;
            var abort = await Assert.ThrowsAsync<InstallationAbortedException>(() => Deploy(install));
            Assert.Equal(SetupErrorCode.PortOccupied, abort.ErrorCode);
            // The abort comes before the web portal unit is written, so no unit file is left for
            // it.
            Assert.False(File.Exists($"/etc/systemd/system/lorsalin-{_instance}-webportal.service"));
        }
        finally
        {
            // The listeners are released in finally so the ports are freed even when an assertion
            // fails.
            listeners.ForEach(listener => listener.Stop());
        }
    }

    [Fact]
    public async Task InstanceJsonWithoutVersion_LeavesWebPortalUnregistered_ReportsPrerequisite()
    {
        // With frameworkVersion false, LayOut overwrites instance.json with an empty object, so it
        // carries no version key.
        var install = await LayOut(frameworkVersion: false);
        var options = install.Options;
        options.IsWebServerNone = true;

        var result = await Deploy(install);

        Assert.True(result.Success);
        Assert.Contains(result.PrerequisiteFailures, failure => failure.Contains("neither Framework.Version nor Portal.Version"));
        Assert.False(File.Exists($"/etc/systemd/system/lorsalin-{_instance}-webportal.service"));
        // No systemctl command mentions the web portal, so it was neither enabled, started nor
        // otherwise touched.
        Assert.DoesNotContain(File.ReadAllLines(_log), line => line.Contains("webportal"));
    }

    [Fact]
    public void WorkflowForwarderSecret_Origins()
    {
        var generator = new InstanceConfigGenerator();
        var path = Path.Combine(_root, "wf.json");
        // Every call writes the same file with ports 1 and 2 and two null arguments, so only the
        // file's prior contents change the reported origin.
        InstanceConfigGenerator.ForwarderSecretOrigin Write() => generator.WriteWorkflowServiceConfig(path, _root, 1, 2, null, null);

        Assert.Equal(InstanceConfigGenerator.ForwarderSecretOrigin.Generated, Write());
        // The second write finds the secret the first one generated and keeps it.
        Assert.Equal(InstanceConfigGenerator.ForwarderSecretOrigin.Preserved, Write());
        // A value from before per-install secrets (no stamp) stays legacy until it is rotated by hand.
        File.WriteAllText(path, """{ "Security": { "ForwarderSecret": "old-shared" }, "Other": 1 }""");
        Assert.Equal(InstanceConfigGenerator.ForwarderSecretOrigin.PreservedLegacy, Write());
        // The legacy origin persists across writes because the write does not rotate the value.
        Assert.Equal(InstanceConfigGenerator.ForwarderSecretOrigin.PreservedLegacy, Write());
        var config = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal("old-shared", (string?)config["Security"]!["ForwarderSecret"]);
        // Other keys in the file survive the rewrite.
        Assert.Equal(1, (int?)config["Other"]);
        config["Security"]!["ForwarderSecret"] = "rotated";
        File.WriteAllText(path, config.ToJsonString());
        // Once the value has been changed, the next write reports Preserved instead of
        // PreservedLegacy.
        Assert.Equal(InstanceConfigGenerator.ForwarderSecretOrigin.Preserved, Write());
    }

    /// <summary>
    /// Publishes a release of every category to the Store stand-in (the services' apphost not executable
    /// beside its DLL, Web.Portal's executable) and has the framework install lay it out for this instance.
    /// </summary>
    private async Task<(FrameworkDeployOptions Options, Dictionary<FrameworkCategoryKind, string> Roots)> LayOut(bool frameworkVersion)
    {
        var content = Path.Combine(_root, "content");
        // The feed path mirrors a package's id/version/lib layout so the installer can resolve
        // Newtonsoft.Json 13.0.3 anonymously.
        Write(Path.Combine(content, "feed", "Newtonsoft.Json", "13.0.3", "lib", "net6.0", "Newtonsoft.Json.dll"));
        Release(content, "Framework", """[{"Id":"Lorsalin.Gate","Version":"1.0.0"},{"Id":"Newtonsoft.Json","Version":"13.0.3"}]""");
        Write(Path.Combine(content, "framework", "Framework", "NuGetPackages", "Lorsalin.Gate.1.0.0.nupkg", "lib", "net10.0", "Lorsalin.Gate.dll"));
        foreach (var (kind, host) in new[] { ("ApplicationService", "Lorsalin.Application.Service"), ("WorkflowService", "Lorsalin.Workflow.Service"), ("Web", "Lorsalin.Web.Portal") })
        {
            Release(content, kind, "[]");
            Write(Path.Combine(content, "framework", kind, "Binaries", host + ".dll"));
            var apphost = Path.Combine(content, "framework", kind, "Binaries", host);
            Write(apphost);
            // OR-ing with 0 leaves the service apphosts' mode unchanged; only Web's apphost gains
            // the owner execute bit.
            File.SetUnixFileMode(apphost, File.GetUnixFileMode(apphost) | (kind == "Web" ? UnixFileMode.UserExecute : 0));
        }
        // These two shipped values are what the first deploy test expects to find unchanged after
        // config generation.
        Write(Path.Combine(content, "framework", "ApplicationService", "Binaries", "appsettings.json"),
            text: """{"Update":{"StorePublicKeyBase64":"shipped-key"},"Licensing":{"PublicKeyPem":"shipped-pem"}}""");

        await using var store = await StubServer.StartAsync(content);
        using var http = new HttpClient();
        var install = Path.Combine(_root, "install");
        var installed = await new FrameworkInstaller(http).RunAsync(new FrameworkInstallOptions
        {
            InstallPath = install,
            InstanceName = _instance,
            InstallCategories = Enum.GetValues<FrameworkCategoryKind>(),
            StoreBaseUrl = store.BaseUrl,
            StorePublicKeyBase64 = store.StorePublicKeyBase64,
            AnonymousFeedBaseUrl = store.BaseUrl + StubServer.FeedPath,
        }, null, CancellationToken.None);
        // Replacing the file after installation removes whatever version key the installer wrote.
        if (!frameworkVersion) File.WriteAllText(Path.Combine(install, "Apps", "Instance", _instance, "Version", "instance.json"), "{}");
        var options = new FrameworkDeployOptions
        {
            InstallPath = install,
            InstanceName = _instance,
            ServiceUser = ServiceUser,
            AppPort = 45101,
            MgmtPort = 45102,
            WorkflowPort = 45103,
            UpdateServicePortStart = 45110,
        };
        // The extracted roots per category come from the installer and are passed to the deployer
        // unchanged.
        return (options, installed.ExtractedRoots);
    }

    private static void Release(string content, string kind, string packages) =>
        Write(Path.Combine(content, "framework", kind, "manifest.json"),
            text: $$"""{"Category":"{{kind}}","Version":"1.0.0","Major":1,"Minor":0,"Revision":0,"Signer":"tests","Packages":{{packages}}}""");

    private static async Task<FrameworkDeployResult> Deploy((FrameworkDeployOptions Options, Dictionary<FrameworkCategoryKind, string> Roots) install) =>
        await new FrameworkDeployer().DeployAsync(install.Options, install.Roots, null, CancellationToken.None);

    private string Unit(string host) => File.ReadAllText($"/etc/systemd/system/lorsalin-{_instance}-{host}.service");

    private static JsonNode Config(FrameworkDeployOptions options, string service) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(options.InstallPath, "Services", service, "appsettings.json")))!;

    /// <summary>Listens on <paramref name="count"/> consecutive loopback ports.</summary>
    private static List<TcpListener> TakeRange(int count, out int basePort)
    {
        // The start is random between 20000 and 39999; after a collision the search moves past the
        // whole block, as in base 31000 with count 20 retrying at 31020.
        for (basePort = 20_000 + Random.Shared.Next(20_000); ; basePort += count)
        {
            var listeners = new List<TcpListener>();
            try
            {
                for (var port = basePort; port < basePort + count; port++)
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listeners.Add(listener);
                }
                return listeners;
            }
            catch (SocketException)
            {
                // Listeners opened before the collision are stopped so a partial block is not
                // held; the loop then tries the next block.
                listeners.ForEach(listener => listener.Stop());
            }
        }
    }

    private static (int ExitCode, string Output) Run(string file, params string[] arguments)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        // Standard output is read to the end before waiting, and the trimmed text lets callers
        // compare it with a bare user name.
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }
}
