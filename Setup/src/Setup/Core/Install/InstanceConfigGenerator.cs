using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Setup.Core.Install;

/// <summary>
/// Writes the install-owned keys of the Application and Workflow services' <c>appsettings.json</c>.
/// A file already there (shipped by the package, or kept from an earlier install) is merged into:
/// every key not owned by the install stays as it was.
/// </summary>
public sealed class InstanceConfigGenerator
{
    /// <summary>Where the Workflow Service's <c>Security:ForwarderSecret</c> came from.</summary>
    public enum ForwarderSecretOrigin
    {
        /// <summary>No value yet: a fresh random one was written.</summary>
        Generated,
        /// <summary>The caller handed the value in.</summary>
        Supplied,
        /// <summary>A per-install value already present was kept.</summary>
        Preserved,
        /// <summary>The value predates per-install secrets, i.e. the retired shared one, and was kept so paired peers keep working.</summary>
        PreservedLegacy,
    }

    /// <summary>
    /// Beside the secret: a short hash of the value this generator last wrote, prefixed <c>legacy:</c> when
    /// that value was a kept legacy one. Installs from before per-install secrets have no stamp.
    /// </summary>
    private const string ForwarderSecretStampKey = "ForwarderSecretStamp";

    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public void WriteApplicationServiceConfig(
        string path,
        string installPath,
        string instanceName,
        int appPort,
        int mgmtPort,
        bool isMainInstance,
        string environment,
        string? mainSite,
        string bindAddress,
        string? federationMainServiceUrl,
        string? federationNodeFingerprint,
        string? federationApiKey,
        int federationHeartbeatSeconds,
        string? updateStoreBaseUrl,
        string? updateStorePublicKeyBase64,
        string? licensingPublicKeyPem)
    {
        var root = Load(path);
        Section(Section(Section(root, "Kestrel"), "Endpoints"), "Http")["Url"] = $"http://{bindAddress}:{appPort}";
        var settings = Section(root, "Settings");
        settings["InstanceName"] = instanceName;
        settings["InstallPath"] = installPath;
        settings["MainPath"] = Path.Combine(installPath, "Apps", "Instance", instanceName, "Applications") + Path.DirectorySeparatorChar;
        settings["Environment"] = environment;
        if (!string.IsNullOrWhiteSpace(mainSite))
        {
            settings["MainSite"] = mainSite;
        }
        var mode = Section(settings, "Mode");
        mode["Main"] = isMainInstance;
        Section(mode, "Management")["UIPort"] = mgmtPort;

        SetOrOmit(root, "Federation", "MainServiceUrl", federationMainServiceUrl);
        SetOrOmit(root, "Federation", "NodeFingerprint", federationNodeFingerprint);
        SetOrOmit(root, "Federation", "ApiKey", federationApiKey);
        if (root["Federation"] is JsonObject federation)
        {
            federation["HeartbeatSeconds"] = federationHeartbeatSeconds;
        }

        // The Store that serves updates also issues the licences; without a value the shipped key stays.
        SetIfGiven(root, "Update", "StoreBaseUrl", updateStoreBaseUrl);
        SetIfGiven(root, "Update", "StorePublicKeyBase64", updateStorePublicKeyBase64);
        SetIfGiven(root, "Licensing", "Issuer", updateStoreBaseUrl);
        SetIfGiven(root, "Licensing", "PublicKeyPem", licensingPublicKeyPem);
        Save(path, root);
    }

    public ForwarderSecretOrigin WriteWorkflowServiceConfig(
        string path,
        string installPath,
        int appPort,
        int workflowPort,
        string? mainSite,
        string? forwarderSecret)
    {
        var root = Load(path);
        Section(Section(Section(root, "Kestrel"), "Endpoints"), "Http")["Url"] = $"http://127.0.0.1:{workflowPort}";
        var settings = Section(root, "Settings");
        settings["InstallPath"] = installPath;
        settings["ApplicationServiceUrl"] = $"http://127.0.0.1:{appPort}";
        if (!string.IsNullOrWhiteSpace(mainSite))
        {
            settings["MainSite"] = mainSite;
        }

        var security = Section(root, "Security");
        var existing = ReadString(security, "ForwarderSecret");
        var stamp = ReadString(security, ForwarderSecretStampKey);
        ForwarderSecretOrigin origin;
        if (!string.IsNullOrWhiteSpace(forwarderSecret))
        {
            origin = ForwarderSecretOrigin.Supplied;
        }
        else if (string.IsNullOrWhiteSpace(existing))
        {
            forwarderSecret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            origin = ForwarderSecretOrigin.Generated;
        }
        else
        {
            // Every install before per-install secrets got the one shared value and no stamp. A stamp that
            // no longer matches means the value was rotated by hand since: that one is kept as per-install.
            forwarderSecret = existing;
            origin = stamp is null || stamp == "legacy:" + Stamp(existing)
                ? ForwarderSecretOrigin.PreservedLegacy
                : ForwarderSecretOrigin.Preserved;
        }
        security["ForwarderSecret"] = forwarderSecret;
        security[ForwarderSecretStampKey] =
            (origin == ForwarderSecretOrigin.PreservedLegacy ? "legacy:" : string.Empty) + Stamp(forwarderSecret);
        Save(path, root);
        return origin;
    }

    private static string Stamp(string secret) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)))[..16];

    private static JsonObject Load(string path) =>
        File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions) as JsonObject ?? new JsonObject()
            : new JsonObject();

    private static void Save(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonObject Section(JsonObject parent, string name)
    {
        if (parent[name] is JsonObject section) return section;
        section = new JsonObject();
        parent[name] = section;
        return section;
    }

    private static string? ReadString(JsonObject section, string key)
    {
        try { return section[key]?.GetValue<string>(); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>Writes the key when a value is given, drops it otherwise (the block appears only with a value).</summary>
    private static void SetOrOmit(JsonObject root, string block, string key, string? value)
    {
        if (!SetIfGiven(root, block, key, value) && root[block] is JsonObject section)
        {
            section.Remove(key);
        }
    }

    /// <summary>Writes the key when a value is given; otherwise the key stays as it was. True when written.</summary>
    private static bool SetIfGiven(JsonObject root, string block, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        Section(root, block)[key] = value.Trim();
        return true;
    }
}
