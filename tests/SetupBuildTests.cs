/*
 * Tests the Setup logger and the licence client. The logger test points logging at a fresh temp
 * folder and writes two tagged messages. It flushes LogProxy, then checks both the dated file on
 * disk and the records in the shared host's in-memory sink. The licence tests check the CSR fields
 * and hardware ID against this machine, and that a missing licence path decrypts to an empty
 * string. They also check that RSA validation accepts only the exact signed text, through a helper
 * that swaps the process's current directory and console output and restores both.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lorsalin.Diagnostics.LogHandler;
using Setup.Core.Licences.Client;

namespace Lorsalin.Tests;

/// <summary>The Setup logger through the run's one host (<see cref="LogProxyHost"/>), whose pipeline LogProxy holds.</summary>
[Collection("LogProxy")]
public class SetupLoggerTests(LogProxyHost host)
{
    [Fact]
    public void Logger_writes_the_daily_file_and_reaches_the_registered_pipeline()
    {
        // A new temp folder per run, so the file read below holds only this test's lines.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Setup.Core.Logging.Logger.Initialize(dir);

        // The host's memory sink is shared across the run, so a unique tag is what singles out
        // this test's records.
        var tag = Guid.NewGuid().ToString("N");
        Setup.Core.Logging.Logger.Info("info " + tag);
        Setup.Core.Logging.Logger.Warn("warn " + tag);
        // Flushed before reading, so both the file and the registered pipeline have received the
        // two messages.
        LogProxy.Flush();

        var file = Path.Combine(dir, "logs", $"setup-{DateTime.UtcNow:yyyyMMdd}.log");
        Assert.Equal(file, Setup.Core.Logging.Logger.LogFilePath);
        Assert.Contains($"[WARN] warn {tag}", File.ReadAllText(file));
        // Only records ending in the tag are kept, in the order they were logged: Info before
        // Warn.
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
        // Splitting on the first '=' only keeps any '=' inside a value; a repeated field name
        // would make ToDictionary throw.
        var fields = csr.Split(';').Select(f => f.Split('=', 2)).ToDictionary(f => f[0], f => f[1]);
        Assert.Equal(["NodeId", "Cores", "RAM", "OS", "MotherboardId", "Timestamp"], fields.Keys);
        Assert.Equal(Environment.MachineName, fields["NodeId"]);
        Assert.Equal(Environment.ProcessorCount.ToString(), fields["Cores"]);
        Assert.NotEmpty(fields["MotherboardId"]);

        var id = SystemHelper.GenerateHardwareID();
        // 64 lowercase hex characters; the second call must give the same value, so the ID is
        // stable for the machine.
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal(id, SystemHelper.GenerateHardwareID());

        // A command's value is its first line; only wmic's header line is skipped.
        var run = typeof(SystemHelper).GetMethod("RunCommand", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal("lorsalin", run.Invoke(null, ["echo lorsalin"]));
    }

    [Fact]
    public void Missing_licence_file_decrypts_to_nothing()
    {
        // A fresh GUID file name in the temp folder, so the path cannot already exist.
        Assert.Equal(string.Empty, LicenseSecurity.DecryptLicense(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic")));
    }

    [Fact]
    public void ValidateLicence_accepts_the_signed_licence_and_refuses_it_changed()
    {
        // A key pair made here: public_key.pem holds its public half, license.sig its signature of the licence text.
        using var rsa = RSA.Create(2048);
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "public_key.pem"), rsa.ExportSubjectPublicKeyInfoPem());
        File.WriteAllBytes(Path.Combine(dir, "license.sig"),
            rsa.SignData(Encoding.UTF8.GetBytes("MaxNodes=1"), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // The signature covers "MaxNodes=1" exactly, so raising the value to 99 must fail
        // verification.
        Assert.Equal("License valid.", Validate(dir, "MaxNodes=1"));
        Assert.Equal("License invalid or tampered.", Validate(dir, "MaxNodes=99"));
    }

    /// <summary>Runs the licence check in <paramref name="dir"/>, as the program would from there; what it printed.</summary>
    private static string Validate(string dir, string licence)
    {
        var cwd = Directory.GetCurrentDirectory();
        var output = Console.Out;
        var captured = new StringWriter();
        try
        {
            // The key and signature were written only to dir, so the current directory is switched
            // to it for the check.
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(captured);
            new RSAHelper().ValidateLicence(licence);
        }
        finally
        {
            // Restored in finally so later tests get the real console and directory even if the
            // check throws.
            Console.SetOut(output);
            Directory.SetCurrentDirectory(cwd);
        }
        // Trimmed to drop the line ending that the check wrote after its message.
        return captured.ToString().Trim();
    }
}
