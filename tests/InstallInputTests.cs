/*
 * Tests install-input resolution. Options built as the program builds them from flags are
 * completed and validated by InstallInputResolver, either silently or by scripted answers to the
 * console prompts, and failures come back as error codes compared in order. Later tests check that
 * the MAIN URL of a secondary install is verified against the stub server or small HttpListener
 * hosts on loopback. They also check that a node registration with the stub server succeeds or
 * returns its reason. Each instance works in its own temp directory, which Dispose deletes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorsalin.Stubs;
using Setup.Core.Federation;
using Setup.Core.Input;
using static Lorsalin.Tests.TestFiles;

namespace Lorsalin.Tests;

/// <summary>InstallInputResolver over the silent and console sources; MAIN verification and federation registration against the MAIN stand-in.</summary>
public sealed class InstallInputTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("input-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Options as the program fills them from the flags: a stated install dir, MAIN unless a MAIN url is given.</summary>
    private InstallationOptions Flags(string? dir = null, string? name = null, string? mainUrl = null) =>
        new() { InstallDir = dir ?? _dir, InstallDirExplicit = true, InstanceName = name, MainInstanceUrl = mainUrl, IsMainInstance = mainUrl is null };

    /// <summary>
    /// Resolves with the silent source and returns the outcome, the same options object that
    /// Resolve filled in, and the error codes in reported order.
    /// </summary>
    private static (bool Ok, InstallationOptions Options, List<string> Codes) Silent(InstallationOptions options)
    {
        bool ok = InstallInputResolver.Resolve(options, new SilentInstallInputSource(), out var errors);
        return (ok, options, errors.Select(e => e.Code).ToList());
    }

    [Fact]
    public void SilentMain_ResolvesDefaultNameEnvironmentAndPorts()
    {
        var r = Silent(Flags());
        Assert.True(r.Ok, string.Join(",", r.Codes));
        // With nothing but a directory given, silent resolution fills in these defaults.
        Assert.Equal(("Default", "Production"), (r.Options.InstanceName, r.Options.Environment));
        Assert.Equal((5005, 56568, 5006, 80), (r.Options.AppPort, r.Options.MgmtPort, r.Options.WorkflowPort, r.Options.WebPort));
        // A path relative to the current directory resolves to the same absolute install dir.
        Assert.Equal(_dir, Silent(Flags(Path.GetRelativePath(Environment.CurrentDirectory, _dir))).Options.InstallDir);
    }

    [Fact]
    public void SilentRefusals_AreReportedTogether()
    {
        var secondary = Flags();
        secondary.IsMainInstance = false;
        // A secondary install with neither a name nor a MAIN URL reports both codes in one pass,
        // with the name first.
        Assert.Equal(["INSTANCE_NAME_REQUIRED", "MAIN_URL_REQUIRED"], Silent(secondary).Codes);
        File.WriteAllText(Path.Combine(_dir, "file"), "");
        var underFile = Path.Combine(_dir, "file", "sub");    // a path below a regular file fails even for root
        Assert.Equal(["INSTALL_DIR_NOT_WRITABLE"], Silent(Flags(underFile)).Codes);
    }

    [Fact]
    public void InstanceName_IsNormalised_OrRefusedWithoutLettersOrDigits()
    {
        // Characters that are not letters or digits are stripped, so "My Site!" becomes "MySite".
        // "!!!" leaves nothing and is refused.
        Assert.Equal("MySite", Silent(Flags(name: "My Site!")).Options.InstanceName);
        Assert.Equal(["INSTANCE_NAME_INVALID"], Silent(Flags(name: "!!!")).Codes);
    }

    [Fact]
    public void PortRules()
    {
        var outOfRange = Flags();
        // 70000 is above the highest TCP port, 65535.
        outOfRange.AppPort = 70000;
        Assert.Equal(["INVALID_PORT"], Silent(outOfRange).Codes);
        var duplicate = Flags();
        // Two hosts sharing a port are refused even though that port is valid.
        duplicate.WorkflowPort = duplicate.AppPort;
        Assert.Equal(["PORT_DUPLICATE"], Silent(duplicate).Codes);
    }

    [Fact]
    public void TakenPort_IsInUse_UnlessAnInstallOfTheSameNameIsThere()
    {
        // Port 0 lets the OS pick a free port, which the listener holds bound until the test ends.
        using var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        var taken = Flags();
        taken.AppPort = ((IPEndPoint)held.LocalEndpoint).Port;
        Assert.Equal(["PORT_IN_USE"], Silent(taken).Codes);

        // Marks an existing Default install in the directory. With the name cleared, resolution
        // falls back to Default, as in the first test. It matches that install, so the held port
        // is no longer refused.
        var version = Directory.CreateDirectory(Path.Combine(_dir, "Apps", "Instance", "Default", "Version")).FullName;
        File.WriteAllText(Path.Combine(version, "active-framework.txt"), "1.0.0");
        taken.InstanceName = null;
        Assert.True(Silent(taken).Ok);
    }

    [Fact]
    public void Console_RetriesABadEnvironmentAnswer_AndTakesTwoAsTest()
    {
        var options = Flags();
        options.IsMainInstance = false;
        var output = new StringWriter();
        var source = new ConsoleInstallInputSource(new StringReader("y\nqa\n2\n"), output);   // then end of input: defaults

        // "y" makes the install the MAIN, "qa" is refused and asked again, and "2" picks Test; end
        // of input leaves the name at its default.
        Assert.True(InstallInputResolver.Resolve(options, source, out _));
        Assert.Equal((true, "Test", "Default"), (options.IsMainInstance, options.Environment, options.InstanceName));
        // Splitting on the prompt text gives one more piece than it has occurrences, so Length - 1
        // counts how often the prompt was written.
        Assert.Equal(2, output.ToString().Split("Installation type").Length - 1);
    }

    [Fact]
    public void Console_SecondaryIsAskedAgain_WhenTheMainNameIsTyped()
    {
        var options = Flags();
        // Typing "default" matches the MAIN's name "Default" despite the case, is refused and
        // asked again, and "Branch" is taken.
        var source = new ConsoleInstallInputSource(new StringReader("n\n\ndefault\nBranch\n"), new StringWriter());   // then end of input

        // The return value is ignored; only the resulting fields are checked.
        InstallInputResolver.Resolve(options, source, out _);

        Assert.Equal((false, "Branch"), (options.IsMainInstance, options.InstanceName));
    }

    // ------------------------------------------------ MAIN verification and registration (stand-in on 127.0.0.1)

    private const string Gate = "/gate/runtimeservice/Federation.Identity";

    /// <summary>
    /// Resolves a silent secondary named Node1 against the given URL and returns its codes, handing
    /// back the options so callers can see the MAIN URL as stored.
    /// </summary>
    private List<string> Secondary(string mainUrl, out InstallationOptions options)
    {
        var r = Silent(Flags(name: "Node1", mainUrl: mainUrl));
        options = r.Options;
        return r.Codes;
    }

    /// <summary>A host on 127.0.0.1 answering the given paths with the given JSON and anything else 404, empty.</summary>
    private static HttpListener Serve(out string url, Dictionary<string, string> bodies)
    {
        url = $"http://127.0.0.1:{FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        // Answers requests on a background task until GetContextAsync throws, which ends the loop
        // once the caller's using disposes the listener.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                // Only the path is matched; query strings are ignored.
                bool known = bodies.TryGetValue(c.Request.Url!.AbsolutePath, out var body);
                c.Response.StatusCode = known ? 200 : 404;
                if (known) await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body!));
                c.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task MainUrl_IsVerified_AtItsGateOrThroughWhoAmI()
    {
        await using var main = await StubServer.StartAsync(_dir);
        // The URL is given with a trailing slash and stored without it.
        Assert.Empty(Secondary(main.BaseUrl + "/", out var options));
        Assert.Equal(main.BaseUrl, options.MainInstanceUrl);

        // A front whose own gate says nothing but whose whoami names the MAIN's service URL.
        var whoAmI = $$"""{"product":"lorsalin","serviceUrl":"{{main.BaseUrl}}"}""";
        using var front = Serve(out var frontUrl, new() { ["/federation/whoami"] = whoAmI });
        // The front's own URL is replaced by the serviceUrl its whoami reports.
        Assert.Empty(Secondary(frontUrl, out options));
        Assert.Equal(main.BaseUrl, options.MainInstanceUrl);

        // A gate that answers an error object naming no product says nothing either.
        using var erring = Serve(out var erringUrl, new() { [Gate] = """{"error":"not found"}""", ["/federation/whoami"] = whoAmI });
        // The error body counts as no answer, so the whoami fallback still decides.
        Assert.Empty(Secondary(erringUrl, out options));
        Assert.Equal(main.BaseUrl, options.MainInstanceUrl);
    }

    [Fact]
    public void MainUrl_IsRefused_ForAnotherProduct_AnotherRole_OrNothingListening()
    {
        // $$$ lets the JSON's double braces stay literal while {{{product}}} and {{{role}}}
        // interpolate.
        static string Identity(string product, string role) => $$$"""{"Success":true,"Data":{"Product":"{{{product}}}","Role":"{{{role}}}"}}""";
        using (Serve(out var url, new() { [Gate] = Identity("other", "main") }))
            Assert.Equal(["MAIN_URL_NOT_LORSALIN"], Secondary(url, out _));
        using (Serve(out var url, new() { [Gate] = Identity("lorsalin", "node") }))
            Assert.Equal(["MAIN_URL_NOT_MAIN"], Secondary(url, out _));
        // Nothing listens on this port, so the connection fails and the URL is reported
        // unreachable.
        Assert.Equal(["MAIN_URL_UNREACHABLE"], Secondary($"http://127.0.0.1:{FreePort()}", out _));
    }

    [Fact]
    public async Task Register_ReturnsAPendingNode_OrTheRefusalsReasons()
    {
        await using var main = await StubServer.StartAsync(_dir);
        var client = new FederationRegisterClient();
        // The node's own base URL is given explicitly, never taken from ResolveLocalIPv4.
        var node = new FederationRegisterRequest { NodeFingerprint = "node-1", BaseUrl = "http://127.0.0.1:5005" };
        var result = await client.RegisterAsync(main.BaseUrl, node, null, CancellationToken.None);
        Assert.True(result.Ok, result.FailureDetail);
        Assert.False(string.IsNullOrEmpty(result.NodeId));
        Assert.Equal("Pending", result.Status);

        // A bare host name with no scheme is refused by the MAIN, and the reason comes back in
        // FailureDetail.
        node.BaseUrl = "node-1.local";
        result = await client.RegisterAsync(main.BaseUrl, node, null, CancellationToken.None);
        Assert.Equal((false, "FEDERATION_REGISTER_FAILED"), (result.Ok, result.FailureCode));
        Assert.Contains("'node-1.local' is not an absolute http(s) URL", result.FailureDetail);
    }
}
