/*
 * Exercises StoreAppInstaller against a StubServer that serves a content folder holding one app
 * version, and InstanceProvisioner over an install folder built on disk. xUnit makes a new
 * instance per test, so each test gets its own temp root, instance ID and stub, started in
 * InitializeAsync and removed in DisposeAsync. Grants are set per instance ID through the stub.
 * Requests can pass through Meddler, which rewrites the install grant and chooses which package
 * bytes to serve, or Answer, which returns one fixed body, to drive each refusal step. Outcomes
 * are read back from Version/instance.json and the site's settings.xml.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Lorsalin.Stubs;
using Setup.Core.Install;
using static Lorsalin.Tests.TestFiles;

namespace Lorsalin.Tests;

/// <summary>StoreAppInstaller against the Store stand-in, and InstanceProvisioner over a hand-built install.</summary>
public sealed class StoreAppsProvisioningTests : IAsyncLifetime
{
    private const string App = "CRPortal", Ver = "1.2.0", Jwt = "instance-jwt";
    /// <summary>
    /// Written into every app.xml by WriteAppXml and expected back in instance.json's SolutionId.
    /// </summary>
    private static readonly string SolutionId = "3f2c8e0a-5b7d-4c1e-9a6f-2d4b8e1c7a90";
    /// <summary>
    /// Written as the site's settings.xml, and expected byte for byte as settings.base.xml after
    /// provisioning; the Lorsalin prefix is why AppItems matches by local name.
    /// </summary>
    private const string SiteXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Lorsalin:Object Type=\"Site\" xmlns:Lorsalin=\"1.0.0\">\n\t<Name>Management Site</Name>\n\t<Aliases />\n\t<Applications />\n</Lorsalin:Object>";
    private readonly string _root = Directory.CreateTempSubdirectory("apps-").FullName;
    private readonly string _instanceId = Guid.NewGuid().ToString();
    private readonly Log _log = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private StubServer _store = null!;

    public async Task InitializeAsync()
    {
        var appDir = Directory.CreateDirectory(Path.Combine(_root, "content", "apps", App, Ver)).FullName;
        WriteAppXml(appDir);
        Write(Path.Combine(appDir, "bin", "CR_CRPortal.dll"), "payload");
        _store = await StubServer.StartAsync(Path.Combine(_root, "content"));
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        // Recursive, so every instance and install folder made by the test goes with the root.
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task GrantedAppInstallsVerifiedAndIsRegistered()
    {
        var inst = NewInstance();
        // Without this grant the Store answers 402, as the next test shows.
        _store.Grant(_instanceId, App);

        var result = await InstallAsync(inst, new HttpClient());

        Assert.True(result.Success, result.Error);
        var installed = Assert.Single(result.Installed);
        Assert.Equal((App, Ver), (installed.Name, installed.Version));
        var root = Path.Combine(inst, "Applications", App, Ver);
        Assert.Equal("payload", File.ReadAllText(Path.Combine(root, "bin", "CR_CRPortal.dll")));
        Assert.True(File.Exists(Path.Combine(root, ".lorsalin", "verified-install.json")));
        // Only the granted version's folder exists under the app's folder.
        Assert.Equal(new[] { Ver }, Directory.GetDirectories(Path.GetDirectoryName(root)!).Select(Path.GetFileName));
        var solution = Assert.Single(Solutions(inst));
        Assert.Equal((App, SolutionId, Ver), ((string)solution!["SolutionName"]!, (string)solution["SolutionId"]!, (string)solution["Version"]!));
        // The install also adds the app to the site's settings.xml Applications list.
        Assert.Equal(new[] { App }, AppItems(inst));
    }

    [Fact]
    public async Task UnpaidTamperedAndMismatchedPackagesAreRefused()
    {
        var unpaid = NewInstance();
        // No grant has been made yet, so the install stops at the 402 and writes neither
        // Applications nor instance.json.
        var result = await InstallAsync(unpaid, new HttpClient());
        Assert.False(result.Success);
        Assert.Contains($"HTTP 402 at {_store.BaseUrl}/api/instance/install: App '{App}' is not paid", result.Error);
        Assert.False(Directory.Exists(Path.Combine(unpaid, "Applications")));
        Assert.Empty(Solutions(unpaid));

        // The grant holds for the instance ID, so every later install in this test is a paid one.
        _store.Grant(_instanceId, App);
        var tampered = NewInstance();
        // The altered bytes are served and the grant names their hash, so the download passes and
        // the signature check must catch the change.
        result = await InstallAsync(tampered, new HttpClient(new Meddler(ChangeManifest, serveAltered: true)));
        Assert.Contains("failed at step 'verify-signature'", result.Error);
        Assert.False(Directory.Exists(Path.Combine(tampered, "Applications")));

        var unlisted = NewInstance();
        // The added entry passes the download hash the same way, and is refused at
        // verify-checksums.
        result = await InstallAsync(unlisted, new HttpClient(new Meddler(AddUnlistedFile, serveAltered: true)));
        Assert.Contains("failed at step 'verify-checksums'", result.Error);
        Assert.Contains("bin/extra.dll' is not listed in checksum.files", result.Error);
        Assert.False(Directory.Exists(Path.Combine(unlisted, "Applications")));

        // Every request, the catalog lookup included, gets an HTML page, so the installer fails
        // before any app download.
        result = await InstallAsync(NewInstance(), new HttpClient(new Answer("<html>Store maintenance</html>")));
        Assert.Equal((false, $"Base-app catalog lookup failed: The answer at {_store.BaseUrl}/api/instance/baseapps is not a base-app catalog."),
            (result.Success, result.Error));

        var mismatched = NewInstance();
        // The grant names the altered hash while the Store's own bytes are served, so the download
        // itself fails its hash check.
        result = await InstallAsync(mismatched, new HttpClient(new Meddler(ChangeManifest, serveAltered: false)));
        Assert.Contains("failed at step 'package-download'", result.Error);
        Assert.Contains("hash mismatch", result.Error);
        Assert.False(Directory.Exists(Path.Combine(mismatched, "Applications")));
        // The refused download leaves nothing behind that a later, sound install would resume from.
        var retry = await InstallAsync(mismatched, new HttpClient());
        Assert.True(retry.Success, retry.Error);
    }

    [Fact]
    public async Task APartialDownloadStartsOverWhenTheServerIgnoresItsRange()
    {
        var inst = NewInstance();
        _store.Grant(_instanceId, App);
        // A leftover partial file with unrelated bytes, as an interrupted download would leave.
        Write(Path.Combine(inst, "downloads", App + ".crpck.part"), "earlier bytes");

        // The identity change serves the full package with a 200 whatever Range was asked, so the
        // installer must discard the partial bytes and start over.
        var result = await InstallAsync(inst, new HttpClient(new Meddler(crpck => crpck, serveAltered: true)));

        Assert.True(result.Success, result.Error);
        Assert.False(File.Exists(Path.Combine(inst, "downloads", App + ".crpck.part")));
    }

    [Fact]
    public async Task ProvisioningSeedsTheInstanceOnce()
    {
        var install = NewInstall();
        var inst = Path.Combine(install, "Apps", "Instance", "Default");
        // Run twice; the single site entry and the two solutions below show the second run adds
        // nothing.
        for (var i = 0; i < 2; i++)
            await new InstanceProvisioner().ProvisionAsync(install, "Default", "localhost", "", _log, default, "Host=db.local;Port=5432;Database=cr_t;Username=u;Password=p");

        // The seed folder is named "seed", which is not a version, and lands as 0.0.0.
        Assert.True(File.Exists(Path.Combine(inst, "Applications", App, "0.0.0", "app.xml")));
        Assert.True(File.Exists(Path.Combine(inst, "Applications", "Workflow", "1.0.0", "app.xml")));
        var providers = JsonNode.Parse(File.ReadAllText(Path.Combine(inst, "Settings", "Providers.json")))!;
        Assert.Equal("Host=db.local;Port=5432;Database=cr_t;Username=u;Password=p", (string)providers[0]!["Source"]!["ConnectionString"]!);
        Assert.Equal(SiteXml, File.ReadAllText(Path.Combine(inst, "Sites", "localhost", ".lorsalin", "settings.base.xml")));
        // Workflow's app.xml has no SolutionId, so its solution records Guid.Empty.
        Assert.Equal(new[] { (App, SolutionId, "0.0.0"), ("Workflow", Guid.Empty.ToString(), "1.0.0") },
            Solutions(inst).Select(s => ((string)s!["SolutionName"]!, (string)s["SolutionId"]!, (string)s["Version"]!)));
        Assert.Equal(new[] { App, "Workflow" }, AppItems(inst));
        var entry = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(inst, "Sites"), "*.json"))))!;
        Assert.Equal(("localhost", "Management Site"), ((string)entry["directory"]!, (string)entry["displayName"]!));
    }

    [Fact]
    public async Task ProvisioningRefusesANonPostgreSqlConnection()
    {
        var install = NewInstall();
        // A SQLite-style string is refused, and the reason goes to the log, not an exception.
        await new InstanceProvisioner().ProvisionAsync(install, "Default", "localhost", "", _log, default, "Data Source=app.db");

        Assert.False(File.Exists(Path.Combine(install, "Apps", "Instance", "Default", "Settings", "Providers.json")));
        Assert.Contains(_log.Lines, l => l.Contains("NOT written") && l.Contains("'Data Source=' is a SQLite/file connection"));
        // Host is present but Database is empty, which counts as missing.
        Assert.False(InstanceProvisioner.TryValidatePostgreSqlConnectionString("Host=db;Database=", out var why));
        Assert.Contains("needs both Host (or Server) and Database", why);
    }

    private Task<StoreAppInstallResult> InstallAsync(string inst, HttpClient http) =>
        new StoreAppInstaller(http).InstallAsync(_store.BaseUrl, inst, _instanceId, Jwt, _store.StorePublicKeyBase64, _log, default);

    /// <summary>An instance root with the default site's settings.xml, as provisioning leaves it.</summary>
    private string NewInstance()
    {
        // Each call makes a separate folder under the root, so several instances in one test don't
        // share files.
        var inst = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        Write(Path.Combine(inst, "Sites", "localhost", "settings.xml"), SiteXml);
        return inst;
    }

    /// <summary>An install dir holding the Application Service's bundled seed (one non-semver version) and Management Site.</summary>
    private string NewInstall()
    {
        var install = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        var svc = Path.Combine(install, "Services", "Application Service");
        // The seed version folder is "seed", not a version number, which provisioning maps to
        // 0.0.0.
        WriteAppXml(Path.Combine(svc, "BaseApps", "Applications", App, "seed"));
        Write(Path.Combine(svc, "BaseApps", "Applications", "Workflow", "1.0.0", "app.xml"), "<Application />");
        Write(Path.Combine(svc, "BaseSites", "ManagementSite", "Site", "settings.xml"), SiteXml);
        return install;
    }

    private static void WriteAppXml(string dir) =>
        Write(Path.Combine(dir, "app.xml"), $"<Application><Name>{App}</Name><SolutionId>{SolutionId}</SolutionId></Application>");

    private static IEnumerable<JsonNode?> Solutions(string inst)
    {
        var path = Path.Combine(inst, "Version", "instance.json");
        // No instance.json yet gives an empty list rather than an error.
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!["Solutions"]!.AsArray() : [];
    }

    /// <summary>
    /// Single throws if settings.xml has no Applications element or an item lacks a Name.
    /// </summary>
    private static IEnumerable<string> AppItems(string inst) =>
        XDocument.Load(Path.Combine(inst, "Sites", "localhost", "settings.xml")).Root!
            .Elements().Single(e => e.Name.LocalName == "Applications").Elements()
            .Select(i => i.Elements().Single(e => e.Name.LocalName == "Name").Value);

    /// <summary>The .crpck with its manifest changed after the Store signed it.</summary>
    private static byte[] ChangeManifest(byte[] crpck) => Alter(crpck, zip =>
    {
        var entry = zip.GetEntry("manifest.json")!;
        string text;
        // The text is read and the reader closed before the entry is deleted.
        using (var reader = new StreamReader(entry.Open())) text = reader.ReadToEnd();
        entry.Delete();
        using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
        // Every occurrence of the version in the manifest becomes 9.9.9.
        writer.Write(text.Replace(Ver, "9.9.9"));
    });

    /// <summary>The .crpck with a payload file that its signed checksum table does not list.</summary>
    private static byte[] AddUnlistedFile(byte[] crpck) => Alter(crpck, zip =>
    {
        using var writer = new StreamWriter(zip.CreateEntry($"Applications/{App}/{Ver}/bin/extra.dll").Open());
        writer.Write("unlisted");
    });

    /// <summary>A copy of <paramref name="crpck"/> after <paramref name="change"/> has updated its entries.</summary>
    private static byte[] Alter(byte[] crpck, Action<ZipArchive> change)
    {
        // Copied into an expandable MemoryStream, since Update mode needs a writable, seekable
        // stream.
        var buffer = new MemoryStream();
        buffer.Write(crpck);
        // Disposing the archive writes the changes; leaveOpen keeps the buffer readable for
        // ToArray after that.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Update, leaveOpen: true)) change(zip);
        return buffer.ToArray();
    }

    /// <summary>Answers every request 200 with <paramref name="body"/>.</summary>
    private sealed class Answer(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    /// <summary>Between installer and Store: the grant names the sha256 of the altered package and its download
    /// path relative to the Store; the download then serves the altered bytes (hash holds, signature must not) or
    /// the Store's own (hash must not hold).</summary>
    private sealed class Meddler(Func<byte[], byte[]> alter, bool serveAltered) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Null until an install grant has been rewritten; from then on downloads are answered from
        /// it.
        /// </summary>
        private byte[]? _served;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only http requests for /download/ paths after a grant are intercepted; everything
            // else reaches the Store.
            if (_served is not null && request.RequestUri is { Scheme: "http", AbsolutePath: var path } && path.StartsWith("/download/"))
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(_served) };
            var response = await base.SendAsync(request, ct);
            // Refused installs such as the 402 pass through unchanged.
            if (!request.RequestUri!.AbsolutePath.EndsWith("/install") || !response.IsSuccessStatusCode) return response;
            var grant = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!;
            // The package is fetched from the grant's URL with the installer's own authorization
            // header.
            using var get = new HttpRequestMessage(HttpMethod.Get, (string)grant["Data"]!["DownloadUrl"]!);
            get.Headers.Authorization = request.Headers.Authorization;
            var original = await (await base.SendAsync(get, ct)).Content.ReadAsByteArrayAsync(ct);
            var altered = alter(original);
            _served = serveAltered ? altered : original;
            // The grant always names the altered bytes' hash, whichever bytes are served.
            grant["Data"]!["ManifestSha256"] = Convert.ToHexString(SHA256.HashData(altered)).ToLowerInvariant();
            // Made relative so the installer's download comes back through this handler's
            // /download/ check.
            grant["Data"]!["DownloadUrl"] = get.RequestUri!.PathAndQuery;
            return new HttpResponseMessage(response.StatusCode) { Content = new StringContent(grant.ToJsonString()) };
        }
    }

    private sealed class Log : IProgress<string>
    {
        public List<string> Lines { get; } = new();
        /// <summary>
        /// Locked in case the installer reports from several threads at once.
        /// </summary>
        public void Report(string value) { lock (Lines) Lines.Add(value); }
    }
}
