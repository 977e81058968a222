/*
 * Runs the framework installer end to end against a local stub server. Each test publishes signed
 * category releases into the server's content folder, installs them into a temporary root, and
 * checks the file layout, the version markers and the progress log. Publish signs every manifest
 * with a key made for this test instance, and Options hands the installer the public half, so
 * Publish must run before Run for a release to verify. The theory installs a good 1.0.0, then
 * offers a spoiled 1.1.0 and checks the refusal message and the restored state.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Lorsalin.Common.InstanceLayout;
using Lorsalin.Stubs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Setup.Core.Install;
using static Setup.Core.Install.FrameworkCategoryKind;
using static Lorsalin.Tests.TestFiles;

namespace Lorsalin.Tests;

/// <summary>FrameworkInstaller.RunAsync against the Store and feed stand-ins, on releases the tests publish.</summary>
public sealed class FrameworkInstallTests : IAsyncLifetime
{
    /// <summary>
    /// Every category. Publish writes a release for each, and passing the array to Options requests
    /// all of them.
    /// </summary>
    static readonly FrameworkCategoryKind[] All = [ApplicationService, WorkflowService, Web, Framework];
    /// <summary>
    /// A fresh temp directory per test instance holds the served content and the install, so one
    /// recursive delete in DisposeAsync clears both.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("fwinstall-").FullName;
    /// <summary>
    /// Publish signs with this key and Options passes its public half, so the signer check passes
    /// unless a test swaps SignerPublicKey.
    /// </summary>
    readonly Ed25519PrivateKeyParameters _signer = new(new SecureRandom());
    StubServer _store = null!;

    string Content => Path.Combine(_root, "content");
    string InstallPath => Path.Combine(_root, "install");
    /// <summary>
    /// Version folder of the default instance, where the assertions read active-framework.txt,
    /// framework.version and instance.json.
    /// </summary>
    string VersionDir => Path.Combine(InstallPath, "Apps", "Instance", "Default", "Version");
    /// <summary>
    /// Package pool root: NugetLibs holds extracted libraries as {id}/{version}, and NugetPkgs
    /// keeps the .nupkg files.
    /// </summary>
    string Nugets => Path.Combine(VersionDir, "Current", "Nugets");
    /// <summary>
    /// Publish writes the release version as this file's text, so reading it tells which release is
    /// deployed.
    /// </summary>
    string AppServiceDll => Path.Combine(InstallPath, "Services", "Application Service", "Lorsalin.ApplicationService.dll");

    public async Task InitializeAsync()
    {
        // Puts the third-party library under feed/{id}/{version}/lib/net6.0. The Framework
        // manifest lists it without a package file, so the installer has to fetch it from the
        // feed.
        Write(Path.Combine(Content, "feed", "Newtonsoft.Json", "13.0.3", "lib", "net6.0", "Newtonsoft.Json.dll"), "nj");
        _store = await StubServer.StartAsync(Content);
    }

    public async Task DisposeAsync()
    {
        await _store.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task FrameworkOnly_LaysOutThePoolAndMarkers_AndTheInventoryReadsIt()
    {
        Publish("1.0.0");
        // An existing instance.json with a solution entry, to check that the installer adds the
        // Framework version without dropping Solutions.
        Write(Path.Combine(VersionDir, "instance.json"), """{"Solutions":[{"SolutionName":"kept"}]}""");

        var (result, log) = await Run(Options(Framework));

        Assert.True(result.Success);
        // The dll that sat at lib/net10.0 inside the package ends up directly in
        // NugetLibs/{id}/{version}.
        Assert.True(File.Exists(Path.Combine(Nugets, "NugetLibs", "Lorsalin.Gate", "1.0.0", "Lorsalin.Gate.dll")));
        Assert.True(File.Exists(Path.Combine(Nugets, "NugetLibs", "Newtonsoft.Json", "13.0.3", "Newtonsoft.Json.dll"))); // from the feed
        Assert.True(File.Exists(Path.Combine(Nugets, "NugetPkgs", "Lorsalin.Gate.1.0.0.nupkg")));
        Assert.True(File.Exists(Path.Combine(VersionDir, "Current", "pool-manifest.json")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(VersionDir, "active-framework.txt")));
        Assert.Equal("1.0.0", (string?)Json(Path.Combine(VersionDir, "framework.version"))["version"]);
        var instance = Json(Path.Combine(VersionDir, "instance.json"));
        Assert.Equal("1.0.0", (string?)instance["Framework"]!["Version"]);
        Assert.Equal("kept", (string?)instance["Solutions"]![0]!["SolutionName"]);
        Assert.Contains(log, l => l.StartsWith("Manifest signature verified (Ed25519)"));
        // A successful run leaves no .staging-* directory behind.
        Assert.Empty(Directory.GetDirectories(InstallPath, ".staging-*"));

        // Hash of the exact nupkg that Publish wrote, so the inventory row for this package
        // matches and counts as Unchanged.
        var gateSha = NuGetPayloadLayout.ComputeSha256(Path.Combine(Content, "framework", "Framework", "NuGetPackages", "Lorsalin.Gate.1.0.0.nupkg"));
        // Worked delta: the embedded package has the same version and hash, giving Unchanged. The
        // feed library is installed at 13.0.3 against 13.0.4 wanted, giving Upgrade. Serilog is
        // not installed, giving Add. The installed 13.0.3 is then also reported as Orphan, after
        // the wanted rows.
        var delta = InstalledNuGetInventory.ComputeDelta(Nugets,
            [new("Lorsalin.Gate", "1.0.0", gateSha), new("Newtonsoft.Json", "13.0.4"), new("Serilog", "4.0.0")]);
        Assert.Equal(
            ["Lorsalin.Gate Unchanged", "Newtonsoft.Json Upgrade", "Serilog Add", "Newtonsoft.Json Orphan"],
            delta.Entries.Select(e => e.Id + " " + e.Kind));
        // The pool holds exactly two packages: the embedded one and the feed library.
        Assert.Equal(2, InstalledNuGetInventory.Read(Nugets).Count);
    }

    [Fact]
    public async Task AllCategories_InstallIntoTheirHostDirs_AndASecondRunUpdatesKeepingThePrevious()
    {
        Publish("1.0.0");
        await Run(Options(All));
        Assert.Equal("1.0.0", File.ReadAllText(AppServiceDll));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(InstallPath, "Services", "Workflow Service", "Lorsalin.WorkflowService.dll")));
        Assert.True(File.Exists(Path.Combine(InstallPath, "Web", "Lorsalin.Web.Portal.dll"))); // materialised from payloadLayout

        // Publish replaces every category directory, so the second run sees only 1.1.0.
        Publish("1.1.0");
        var (result, log) = await Run(Options(All));

        Assert.Contains("Framework updated: 1.0.0 → 1.1.0", log);
        Assert.Equal("1.1.0", File.ReadAllText(AppServiceDll));
        // framework.version records the version it replaced.
        Assert.Equal("1.0.0", (string?)Json(Path.Combine(VersionDir, "framework.version"))["previousVersion"]);
        // Both version folders exist, so an update adds to the pool rather than replacing the old
        // entry.
        Assert.True(Directory.Exists(Path.Combine(Nugets, "NugetLibs", "Lorsalin.Gate", "1.0.0")));
        Assert.True(Directory.Exists(Path.Combine(Nugets, "NugetLibs", "Lorsalin.Gate", "1.1.0")));
        // The result reports the Web category's extracted root as the Web folder under the install
        // path.
        Assert.Equal(Path.Combine(InstallPath, "Web"), result.ExtractedRoots[Web]);
    }

    /// <summary>
    /// Each row names a way to spoil the release or the options, and a fragment that the thrown
    /// message must contain.
    /// </summary>
    [Theory]
    [InlineData("store-key", "Store signature does not verify with the configured Store key")]
    [InlineData("signer-key", "does not verify with the configured Ed25519 signer key")]
    [InlineData("minimum", "is below the minimum version 2.0.0")]
    [InlineData("sha256", "hash mismatch")]
    [InlineData("closure", "NO third-party closure")]
    [InlineData("versions", "inconsistent versions")]
    [InlineData("host", "has no Binaries/ directory")]
    public async Task RefusedRelease_SaysWhy_LeavesNoStaging_AndRestoresThePreviousInstall(string fault, string message)
    {
        // A good 1.0.0 install comes first, so there is a previous state to restore.
        Publish("1.0.0");
        await Run(Options(All));
        // The tweak runs before signing, so a changed manifest still carries a valid signature and
        // the refusal has to come from the specific check.
        Publish("1.1.0", (kind, manifest) =>
        {
            if (fault == "versions" && kind == Web) manifest["Version"] = "1.2.0";
            // Sixty-four zeros form a well-formed SHA-256 hex string that cannot match the
            // package.
            if (fault == "sha256" && kind == Framework) manifest["Packages"]![0]!["Sha256"] = new string('0', 64);
            // Removes the second row, the feed library, so the manifest lists no third-party
            // package.
            if (fault == "closure" && kind == Framework) manifest["Packages"]!.AsArray().RemoveAt(1);
            // Deletes the service's Binaries folder; its manifest is left unchanged.
            if (fault == "host" && kind == ApplicationService) Directory.Delete(Path.Combine(Content, "framework", kind.ToString(), "Binaries"), recursive: true);
        });
        // "host" fails after the Framework step has deployed, as the installer orders the categories.
        var options = fault == "host" ? Options(Framework, ApplicationService, WorkflowService, Web) : Options(All);
        // A fresh P-256 key unrelated to the server's own, so the Store signature cannot verify.
        if (fault == "store-key") options.StorePublicKeyBase64 = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportSubjectPublicKeyInfo());
        // A new random Ed25519 public key, not the one Publish signed with.
        if (fault == "signer-key") options.SignerPublicKey = new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded();
        // Higher than both published versions.
        if (fault == "minimum") options.MinimumVersion = "2.0.0";

        // Any exception type is accepted; only its message is checked.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Run(options));

        Assert.Contains(message, ex.Message);
        Assert.Empty(Directory.GetDirectories(InstallPath, ".staging-*"));
        Assert.Equal("1.0.0", File.ReadAllText(AppServiceDll)); // deployed before the Framework step failed, then rolled back
        // The marker stays at 1.0.0 and no 1.1.0 pool folder exists, whichever check refused the
        // release.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(VersionDir, "active-framework.txt")));
        Assert.False(Directory.Exists(Path.Combine(Nugets, "NugetLibs", "Lorsalin.Gate", "1.1.0")));
    }

    /// <summary>
    /// Points every endpoint at the stub server: the Store URL and key come from the server, the
    /// signer key from this instance, and the feed sits under FeedPath.
    /// </summary>
    FrameworkInstallOptions Options(params FrameworkCategoryKind[] categories) => new()
    {
        InstallPath = InstallPath,
        InstallCategories = categories,
        StoreBaseUrl = _store.BaseUrl,
        StorePublicKeyBase64 = _store.StorePublicKeyBase64,
        SignerPublicKey = _signer.GeneratePublicKey().GetEncoded(),
        AnonymousFeedBaseUrl = _store.BaseUrl + StubServer.FeedPath,
    };

    /// <summary>
    /// Builds a new installer and HttpClient per call and returns the result together with every
    /// progress message in report order. Exceptions from RunAsync reach the caller, which the
    /// theory relies on.
    /// </summary>
    static async Task<(FrameworkInstallResult Result, List<string> Log)> Run(FrameworkInstallOptions options)
    {
        var log = new Log();
        using var http = new HttpClient();
        return (await new FrameworkInstaller(http).RunAsync(options, log, CancellationToken.None), log);
    }

    /// <summary>
    /// Writes every category's release at <paramref name="version"/> into the Store's content: Framework embeds
    /// Lorsalin.Gate and takes Newtonsoft.Json from the feed, Web routes its package through payloadLayout, the
    /// services carry Binaries/. Manifests are Ed25519-signed after <paramref name="tweak"/>.
    /// </summary>
    void Publish(string version, Action<FrameworkCategoryKind, JsonObject>? tweak = null)
    {
        // Version.Parse puts the third part of "1.1.0" in Build, which the manifest stores as
        // Revision: Major 1, Minor 1, Revision 0.
        var v = Version.Parse(version);
        foreach (var kind in All)
        {
            var dir = Path.Combine(Content, "framework", kind.ToString());
            // Deleting first removes the previous release's packages and binaries, so a republish
            // leaves only this version.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            var packages = new JsonArray();
            var manifest = new JsonObject
            {
                ["Category"] = kind.ToString(), ["Version"] = version, ["Major"] = v.Major, ["Minor"] = v.Minor,
                ["Revision"] = v.Build, ["Packages"] = packages, ["Signer"] = "tests",
            };
            if (kind == Framework)
            {
                packages.Add(Package(dir, "Lorsalin.Gate", version));
                // No package file is written for this row, so the installer must take it from the
                // feed.
                packages.Add(new JsonObject { ["Id"] = "Newtonsoft.Json", ["Version"] = "13.0.3", ["Sha256"] = "" });
            }
            else if (kind == Web)
            {
                packages.Add(Package(dir, "Lorsalin.Web.Portal", version));
                // payloadLayout routes the portal package through the installer's layout step;
                // with $$, only {{version}} is interpolated.
                manifest["payloadLayout"] = JsonNode.Parse($$"""{"schemaVersion":1,"entries":[{"id":"Lorsalin.Web.Portal","version":"{{version}}","target":""}]}""");
            }
            else
            {
                // Service binaries hold the version as text, which the tests read back to tell
                // releases apart.
                Write(Path.Combine(dir, "Binaries", $"Lorsalin.{kind}.dll"), version);
            }

            tweak?.Invoke(kind, manifest);
            // The signed bytes are the manifest JSON before Signature is added; the property is
            // appended afterwards.
            var data = Encoding.UTF8.GetBytes(manifest.ToJsonString());
            var signer = new Ed25519Signer();
            signer.Init(true, _signer);
            signer.BlockUpdate(data, 0, data.Length);
            manifest["Signature"] = Convert.ToBase64String(signer.GenerateSignature());
            Write(Path.Combine(dir, "manifest.json"), manifest.ToJsonString());
        }
    }

    /// <summary>NuGetPackages/{id}.{version}.nupkg with lib/net10.0/{id}.dll; returns its manifest row.</summary>
    static JsonObject Package(string releaseDir, string id, string version)
    {
        var path = Path.Combine(releaseDir, "NuGetPackages", $"{id}.{version}.nupkg");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The nested usings close the entry writer and then the archive before the hash is
        // computed, so the hash covers the finished zip file.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry($"lib/net10.0/{id}.dll").Open()))
            writer.Write(version);
        return new JsonObject { ["Id"] = id, ["Version"] = version, ["Sha256"] = NuGetPayloadLayout.ComputeSha256(path) };
    }

    static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>
    /// Collects progress reports in order; the lock serialises Add when reports arrive from several
    /// threads.
    /// </summary>
    sealed class Log : List<string>, IProgress<string>
    {
        public void Report(string value)
        {
            lock (this) Add(value);
        }
    }
}
