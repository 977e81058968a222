using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Lorsalin.Diagnostics.LogHandler;
using Setup.Core.Install;
using Setup.Core.Licences.Client;
using Setup.Core.Serialization;

namespace Lorsalin.Tests;

public class SetupJsonTests
{
    [Fact]
    public void Manifest_and_release_envelope_round_trip_through_the_hand_completed_context()
    {
        var manifest = new FrameworkPackageManifest
        {
            ManifestVersion = 2, Category = "Framework", Version = "4.1.0", Major = 4, Minor = 1,
            Compatibility = new(), Packages = [new() { Id = "Lorsalin.Core", Version = "4.1.0", Sha256 = "ab12" }],
            SizeBytes = 1234, Signer = "store", Signature = "c2ln",
        };
        var json = JsonSerializer.Serialize(manifest, SetupJsonOptions.Indented);
        var names = JsonDocument.Parse(json).RootElement.EnumerateObject().Select(p => p.Name).ToArray();
        Assert.Equal(["ManifestVersion", "PackageType", "ReleaseId", "Category", "Variant", "Version", "Major", "Minor",
            "Revision", "Compatibility", "BuildMetadata", "Checksum", "Packages", "SizeBytes", "Signer", "ReleaseNotes",
            "Signature"], names);
        var back = JsonSerializer.Deserialize<FrameworkPackageManifest>(json, SetupJsonOptions.Read)!;
        Assert.Equal(("4.1.0", 4, 1234L, "c2ln"), (back.Version, back.Major, back.SizeBytes, back.Signature));
        Assert.NotNull(back.Compatibility);
        Assert.Null(back.BuildMetadata);
        Assert.Equal(("Lorsalin.Core", "ab12"), (back.Packages.Single().Id, back.Packages.Single().Sha256));

        var envelope = new FrameworkEnvelope<FrameworkReleaseDto>
        {
            Success = true,
            Data = new() { Version = "4.1.0", Category = "Web", DownloadUrl = "http://127.0.0.1:1/f.zip", Sha256 = "ff", SizeBytes = 9 },
        };
        var read = JsonSerializer.Deserialize<FrameworkEnvelope<FrameworkReleaseDto>>(
            JsonSerializer.Serialize(envelope, SetupJsonOptions.Indented), SetupJsonOptions.Read)!;
        Assert.True(read.Success);
        Assert.Equal(("Web", "http://127.0.0.1:1/f.zip", "ff", 9L),
            (read.Data!.Category, read.Data.DownloadUrl, read.Data.Sha256, read.Data.SizeBytes));

        // A body as a remote writes it (camelCase) is read by name, ignoring case.
        var remote = JsonSerializer.Deserialize<FrameworkEnvelope<FrameworkReleaseDto>>(
            """{"success":true,"data":{"version":"5.0.0","sizeBytes":7},"message":null}""", SetupJsonOptions.Read)!;
        Assert.Equal(("5.0.0", 7L), (remote.Data!.Version, remote.Data.SizeBytes));

        // Create_* types carry the pasted fast-path handlers; unlisted ones come from reflection.
        Assert.NotNull(((JsonTypeInfo<FrameworkPackageManifest>)SetupJsonOptions.Read.GetTypeInfo(typeof(FrameworkPackageManifest))).SerializeHandler);
        Assert.NotNull(((JsonTypeInfo<FrameworkEnvelope<FrameworkReleaseDto>>)SetupJsonOptions.Read.GetTypeInfo(typeof(FrameworkEnvelope<FrameworkReleaseDto>))).SerializeHandler);
        Assert.Null(((JsonTypeInfo<FrameworkVersionMarker>)SetupJsonOptions.Read.GetTypeInfo(typeof(FrameworkVersionMarker))).SerializeHandler);
    }

    [Fact]
    public void Version_marker_is_found_by_the_installers_case_sensitive_reader()
    {
        // Written as FrameworkInstaller writes framework.version, read as its ReadCurrentVersion reads it.
        var json = JsonSerializer.Serialize(new FrameworkVersionMarker
        {
            Version = "4.1.0", InstalledAt = DateTimeOffset.UtcNow, Categories = ["Framework"], InstanceName = "Default",
        }, SetupJsonOptions.Indented);
        using var doc = JsonDocument.Parse(json);
        Assert.True(doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String);
        Assert.Equal("4.1.0", v.GetString());
        Assert.Equal("Framework", JsonSerializer.Deserialize<FrameworkVersionMarker>(json, SetupJsonOptions.Read)!.Categories.Single());
    }
}

/// <summary>The Setup logger through the run's one host (<see cref="LogProxyHost"/>), whose pipeline LogProxy holds.</summary>
[Collection("LogProxy")]
public class SetupLoggerTests(LogProxyHost host)
{
    [Fact]
    public void Logger_writes_the_daily_file_and_reaches_the_registered_pipeline()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Setup.Core.Logging.Logger.Initialize(dir);

        var tag = Guid.NewGuid().ToString("N");
        Setup.Core.Logging.Logger.Info("info " + tag);
        Setup.Core.Logging.Logger.Warn("warn " + tag);
        LogProxy.Flush();

        var file = Path.Combine(dir, "logs", $"setup-{DateTime.UtcNow:yyyyMMdd}.log");
        Assert.Equal(file, Setup.Core.Logging.Logger.LogFilePath);
        Assert.Contains($"[WARN] warn {tag}", File.ReadAllText(file));
        var mine = host.Memory.Records.Where(r => r.Message?.EndsWith(tag) == true);
        Assert.Equal([("Setup", LogLevel.Information), ("Setup", LogLevel.Warning)], mine.Select(r => (r.Category, r.Level)));
    }
}

[Collection("Console")]
public class LicenceClientTests
{
    [Fact]
    public void Csr_and_hardware_id_describe_this_machine()
    {
        var csr = Encoding.UTF8.GetString(Convert.FromBase64String(CsrGenerator.GenerateCsr()));
        var fields = csr.Split(';').Select(f => f.Split('=', 2)).ToDictionary(f => f[0], f => f[1]);
        Assert.Equal(["NodeId", "Cores", "RAM", "OS", "MotherboardId", "Timestamp"], fields.Keys);
        Assert.Equal(Environment.MachineName, fields["NodeId"]);
        Assert.Equal(Environment.ProcessorCount.ToString(), fields["Cores"]);
        Assert.NotEmpty(fields["MotherboardId"]);

        var id = SystemHelper.GenerateHardwareID();
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal(id, SystemHelper.GenerateHardwareID());

        // A command's value is its first line; only wmic's header line is skipped.
        var run = typeof(SystemHelper).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal("lorsalin", run.Invoke(null, ["echo lorsalin"]));
    }

    [Fact]
    public void Missing_licence_file_decrypts_to_nothing()
    {
        Assert.Equal(string.Empty, LicenseSecurity.DecryptLicense(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")));
    }

    [Fact]
    public void ValidateLicence_refuses_a_licence_its_signature_does_not_match()
    {
        // Throwaway key made here, for a signature that does not match the licence text.
        using var rsa = RSA.Create(2048);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "public_key.pem"), rsa.ExportSubjectPublicKeyInfoPem());
        File.WriteAllBytes(Path.Combine(dir, "license.sig"),
            rsa.SignData(Encoding.UTF8.GetBytes("MaxNodes=1"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var cwd = Directory.GetCurrentDirectory();
        var output = Console.Out;
        var captured = new StringWriter();
        try
        {
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(captured);
            new RSAHelper().ValidateLicence("MaxNodes=99");
        }
        finally
        {
            Console.SetOut(output);
            Directory.SetCurrentDirectory(cwd);
        }
        Assert.Contains("License invalid or tampered.", captured.ToString());
    }
}
