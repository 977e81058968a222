using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Xml.Linq;

namespace Setup.Core.Install;

/// <summary>Seeds the physical default instance from hand-made directories (no <c>Process.Start</c>).</summary>
public sealed class InstanceProvisioner
{
    private const string SeedVersion = "0.0.0";

    internal const string PostgreSqlProviderType = "Lorsalin.Data.ForgetDB.PostgreSql.PostgreSql";

    /// <summary>Base applications seeded per instance: provisioned from the bundled seed and registered in
    /// <c>instance.json</c> + <c>settings.xml</c>. Portal, workflow and management.</summary>
    private static readonly string[] BaseApps = { "CRPortal", "Workflow", "Management" };

    public Task ProvisionAsync(
        string installDir,
        string instanceName,
        string siteHost,
        string seedRoot,
        IProgress<string> progress,
        CancellationToken ct,
        string? dbConnectionString = null)
    {
        var instRoot = Path.Combine(installDir, "Apps", "Instance", instanceName);
        Directory.CreateDirectory(instRoot);

        // No usable seed: fall back to the framework's own bundled base-app seed
        // (Services/Application Service/BaseApps). This keeps a clean machine turnkey: a fresh install
        // provisions a working instance from inside itself.
        var seed = seedRoot;
        if (string.IsNullOrWhiteSpace(seed) || !Directory.Exists(seed))
        {
            var bundled = Path.Combine(installDir, "Services", "Application Service", "BaseApps");
            if (Directory.Exists(bundled))
            {
                seed = bundled;
                progress?.Report($"[provision] using bundled base-app seed: {bundled}");
            }
        }

        ProvisionBaseApps(instRoot, instanceName, seed, progress, ct);
        WritePlatformDbProvider(instRoot, dbConnectionString, progress);
        MaterializeDefaultSite(installDir, instRoot, siteHost, progress, ct);
        RegisterProvisionedApps(instRoot, progress);

        // Register the default site in the management console's site registry (Sites/<installationId>.json).
        // Registration is best-effort: a failure logs a warning, the install still completes.
        try { RegisterManagedDefaultSite(instRoot, progress); }
        catch (Exception ex)
        {
            progress?.Report($"[provision] WARNING: registering the managed default site failed (non-fatal): {ex.Message}");
        }

        Directory.CreateDirectory(Path.Combine(instRoot, "Apps"));
        Directory.CreateDirectory(Path.Combine(instRoot, "Downloads"));
        Directory.CreateDirectory(Path.Combine(instRoot, "Logs"));
        return Task.CompletedTask;
    }

    /// <summary>Copies each base app (portal/workflow/management) from the seed's <c>Apps/Instance/&lt;name&gt;/Applications</c>
    /// into the instance, skipping apps already present. Silent no-op (with a log line) when no seed is available —
    /// e.g. a plain install with no seed root — so provisioning degrades gracefully instead of failing.</summary>
    private static void ProvisionBaseApps(string instRoot, string instanceName, string? seedRoot,
        IProgress<string> progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(seedRoot) || !Directory.Exists(seedRoot))
        {
            progress?.Report($"[provision] seed root '{seedRoot}' not found — skipping base-app provisioning. Management UI needs CRPortal; set Seed:Root or provision manually.");
            return;
        }
        var seedInstance = ResolveSeedInstanceDir(seedRoot);
        if (seedInstance is null)
        {
            progress?.Report($"[provision] no Apps/Instance/* (or Applications/Sites) under seed root '{seedRoot}' — skipping base apps.");
            return;
        }
        progress?.Report($"[provision] seeding instance '{instanceName}' from '{seedInstance}'");

        var seedApps = Path.Combine(seedInstance, "Applications");
        var instApps = Path.Combine(instRoot, "Applications");
        foreach (var app in BaseApps)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(seedApps, app);
            var dst = Path.Combine(instApps, app);
            if (!Directory.Exists(src))
            {
                progress?.Report($"[provision] base app '{app}' not in seed — skip.");
                continue;
            }
            if (Directory.Exists(dst))
            {
                progress?.Report($"[provision] base app '{app}' already present — skip.");
                continue;
            }
            progress?.Report($"[provision] copying base app '{app}'");
            CopyTree(src, dst, ct);
        }
        progress?.Report($"[provision] instance '{instanceName}' base-app provisioning complete.");
    }

    /// <summary>Registers each provisioned base app under its version directory in <c>instance.json</c>
    /// and <c>settings.xml</c>. A version directory whose name is not a store-comparable version is renamed to
    /// the marker <c>"0.0.0"</c> (<see cref="SeedVersion"/>) first: every store version sorts above it, so the
    /// management console's first update check finds a newer release. Idempotent; non-fatal per app (a failure
    /// logs a warning, never aborts the install).</summary>
    private static void RegisterProvisionedApps(string instRoot, IProgress<string> progress)
    {
        var instApps = Path.Combine(instRoot, "Applications");
        foreach (var app in BaseApps)
        {
            var appDir = Path.Combine(instApps, app);
            if (!Directory.Exists(appDir))
                continue; // already reported by ProvisionBaseApps

            // The most recently written version directory; a seed carries exactly one.
            var top = Directory.GetDirectories(appDir)
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (top is null)
            {
                progress?.Report($"[provision] '{app}' has no version directory under Applications — registration skipped.");
                continue;
            }

            var version = Path.GetFileName(top);
            if (!IsStoreComparableVersion(version))
            {
                // Rename the directory to the store-valid SeedVersion BEFORE registering, so instance.json gets
                // created at 0.0.0 — below every store version — and the first update check downloads the live version.
                var baseline = Path.Combine(appDir, SeedVersion);
                if (Directory.Exists(baseline))
                {
                    progress?.Report($"[provision] '{app}': seed version directory '{SeedVersion}' already present.");
                    version = SeedVersion;
                }
                else
                {
                    try
                    {
                        Directory.Move(top, baseline);
                        progress?.Report($"[provision] '{app}': seed marker '{version}' renamed to '{SeedVersion}' so the first " +
                            "update check can compare it against the Store.");
                        version = SeedVersion;
                    }
                    catch (Exception ex)
                    {
                        progress?.Report($"[provision] WARNING: '{app}' could not be renamed from '{version}' to '{SeedVersion}' " +
                            $"({ex.Message}); it will be registered as '{version}' and skipped by update detection.");
                    }
                }
            }
            try
            {
                StoreAppInstaller.UpsertInstanceJson(instRoot, app, app, version, progress);
                StoreAppInstaller.EnsureSettingsXmlApplicationItem(instRoot, app, progress);
                progress?.Report($"[provision] registered base app '{app}' {version} (instance.json + settings.xml)");
            }
            catch (Exception ex)
            {
                progress?.Report($"[provision] WARNING: registering '{app}' failed (non-fatal): {ex.Message}");
            }
        }
    }

    /// <summary>True when <paramref name="version"/> is a semantic version: <c>1.2.3</c>, optionally followed by a
    /// prerelease label (<c>1.2.3-rc.1</c>) and/or build metadata.</summary>
    private static bool IsStoreComparableVersion(string version)
    {
        return !string.IsNullOrWhiteSpace(version)
            && System.Text.RegularExpressions.Regex.IsMatch(
                version,
                @"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?(?:\+[0-9A-Za-z.-]+)?$");
    }

    /// <summary>Checks that <paramref name="connectionString"/> names a PostgreSQL host and database. A SQLite/file
    /// connection (<c>Data Source=</c>) is rejected.</summary>
    public static bool TryValidatePostgreSqlConnectionString(string? connectionString, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            error = "the connection string is empty.";
            return false;
        }
        var hasHost = false;
        var hasDatabase = false;
        foreach (var part in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = part.Substring(0, eq).Trim();
            if (part.Substring(eq + 1).Trim().Length == 0)
                continue;
            if (key.Equals("Host", StringComparison.OrdinalIgnoreCase) || key.Equals("Server", StringComparison.OrdinalIgnoreCase))
            {
                hasHost = true;
            }
            else if (key.Equals("Database", StringComparison.OrdinalIgnoreCase))
            {
                hasDatabase = true;
            }
            else if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase))
            {
                error = "'Data Source=' is a SQLite/file connection; the platform database must be PostgreSQL (Host=...;Database=...).";
                return false;
            }
        }
        if (!hasHost || !hasDatabase)
        {
            error = "a PostgreSQL connection needs both Host (or Server) and Database, e.g. Host=db.example;Port=5432;Database=cr_t_x;Username=cr_t_x_app;Password=...";
            return false;
        }
        return true;
    }

    /// <summary>Writes <c>Settings/Providers.json</c> with the PostgreSQL platform database as the default provider.
    /// An existing file is left untouched; nothing is written without a valid connection string.</summary>
    internal static void WritePlatformDbProvider(string instRoot, string? connectionString, IProgress<string> progress)
    {
        var settingsDir = Path.Combine(instRoot, "Settings");
        Directory.CreateDirectory(settingsDir);
        var providersPath = Path.Combine(settingsDir, "Providers.json");
        var supplied = !string.IsNullOrWhiteSpace(connectionString);
        if (File.Exists(providersPath))
        {
            progress?.Report(supplied
                ? "[provision] Settings/Providers.json already present — left untouched; the supplied --db-connection was NOT applied."
                : "[provision] Settings/Providers.json already present — DB provider untouched.");
            return;
        }
        if (!supplied)
        {
            progress?.Report("[provision] no platform database provider written (no --db-connection / LORSALIN_DB_CONNECTION). Configure a PostgreSQL provider in the management console; until then the instance has no database.");
            return;
        }
        if (!TryValidatePostgreSqlConnectionString(connectionString, out var error))
        {
            progress?.Report($"[provision] WARNING: platform database provider NOT written — {error}");
            return;
        }

        var json = ("[\n" +
            "  {\n" +
            "    \"$attributes\": {\n" +
            "      \"Assembly\": \"Lorsalin.Data.ForgetDB.Abstractions\",\n" +
            "      \"Type\": \"Lorsalin.Data.ForgetDB.Abstractions.Configs.Provider\"\n" +
            "    },\n" +
            "    \"Type\": \"Lorsalin.Data.ForgetDB.Providers.IProvider\",\n" +
            "    \"Name\": \"Lorsalin PostgreSQL DB\",\n" +
            "    \"Default\": true,\n" +
            "    \"Description\": \"Platform database written by Setup (--db-connection)\",\n" +
            "    \"RedirectTo\": null,\n" +
            "    \"Source\": {\n" +
            "      \"$attributes\": {\n" +
            "        \"Assembly\": \"Lorsalin.Data.ForgetDB\",\n" +
            "        \"Type\": \"Lorsalin.Data.ForgetDB.Providers.Connection\"\n" +
            "      },\n" +
            "      \"ConnectionString\": \"__CONNECTION__\",\n" +
            "      \"Type\": \"__PROVIDER_TYPE__\"\n" +
            "    },\n" +
            "    \"Authorization\": {\n" +
            "      \"$attributes\": {\n" +
            "        \"Assembly\": \"Lorsalin.Data.ForgetDB.Abstractions\",\n" +
            "        \"Type\": \"Lorsalin.Data.ForgetDB.Abstractions.Configs.Authorization\"\n" +
            "      },\n" +
            "      \"Type\": \"Everyone\",\n" +
            "      \"Allow\": null,\n" +
            "      \"Deny\": null\n" +
            "    }\n" +
            "  }\n" +
            "]")
            .Replace("__PROVIDER_TYPE__", PostgreSqlProviderType)
            .Replace("__CONNECTION__", JsonEscape(connectionString!.Trim()));
        File.WriteAllText(providersPath, json);
        progress?.Report("[provision] platform database provider written: PostgreSQL (Settings/Providers.json, Default=true).");
    }

    private static string JsonEscape(string s)
        => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");

    /// <summary>Copies the embedded Management Site into <c>Sites/&lt;siteHost&gt;</c> unless it is already present,
    /// then writes the settings.xml merge base. A missing embedded site fails the install.</summary>
    private static void MaterializeDefaultSite(string installDir, string instRoot, string siteHost,
        IProgress<string> progress, CancellationToken ct)
    {
        var embedded = Path.Combine(installDir, "Services", "Application Service", "BaseSites", "ManagementSite", "Site");
        var siteDir = Path.Combine(instRoot, "Sites", siteHost);
        if (Directory.Exists(siteDir))
        {
            progress?.Report($"[provision] site '{siteHost}' already present — skip.");
            return;
        }
        if (!Directory.Exists(embedded))
        {
            throw new InvalidOperationException(
                $"embedded Management Site not found under '{embedded}'. The framework package does not carry BaseSites/ManagementSite/Site " +
                $"(VersionCreater category Lorsalin.BaseApp.ManagementSite); the default site '{siteHost}' was NOT materialized and the management console will not render.");
        }
        CopyTree(embedded, siteDir, ct);
        var fileCount = Directory.GetFiles(siteDir, "*", SearchOption.AllDirectories).Length;
        progress?.Report($"[provision] site '{siteHost}' materialized from embedded Management Site → {siteDir} ({fileCount} files)");
        WriteSettingsBaseSnapshot(siteDir, progress);
    }

    /// <summary>Stores a copy of the site's <c>settings.xml</c> as <c>.lorsalin/settings.base.xml</c>, the base for
    /// later settings merges. An existing base is left untouched.</summary>
    internal static void WriteSettingsBaseSnapshot(string siteDir, IProgress<string> progress)
    {
        var settingsPath = Path.Combine(siteDir, "settings.xml");
        if (!File.Exists(settingsPath))
        {
            throw new InvalidOperationException(
                $"embedded Management Site has no settings.xml ('{settingsPath}') — no merge base can be written.");
        }
        var basePath = Path.Combine(siteDir, ".lorsalin", "settings.base.xml");
        if (File.Exists(basePath))
        {
            progress?.Report("[provision] settings.xml merge base already present — left untouched.");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(basePath)!);
        File.WriteAllBytes(basePath, File.ReadAllBytes(settingsPath));
        progress?.Report($"[provision] settings.xml merge base written → {basePath}");
    }

    /// <summary>
    /// Makes the default <c>localhost</c> site a managed site: writes one registry document under
    /// <c>Sites/</c> named <c>{installationId}.json</c>, via a temp file and a non-overwriting move, so the
    /// management console enumerates the site and can enable, disable or remove it.
    ///
    /// The document carries the site's display name, read from the site's own <c>settings.xml</c>
    /// <c>&lt;Name&gt;</c> (the directory name when absent), and its host aliases: the site host first, then
    /// the seed's <c>Aliases</c>, then the machine's local IPv4 addresses.
    ///
    /// Idempotent / non-destructive: returns null when the <c>localhost</c> site directory is absent, or when
    /// a parseable registry entry already serves that directory (no edit, no timestamp churn). An
    /// unreadable registry file is logged and ignored; we still write our own file.</summary>
    /// <returns>The written registry file path, or null when no write was needed (no site / already managed).</returns>
    internal static string? RegisterManagedDefaultSite(string instRoot, IProgress<string> progress)
    {
        const string siteHost = "localhost";
        const string siteId = "39e960af-7f82-4f9b-9320-c92ea6d33b25"; // Forget's default (master) site ID

        var registryRoot = Path.Combine(instRoot, "Sites");
        var siteDir = Path.Combine(registryRoot, siteHost);
        if (!Directory.Exists(siteDir))
        {
            progress?.Report($"[provision] site '{siteHost}' not present — managed site registry entry skipped.");
            return null;
        }

        // Idempotency over the registry ONLY (no host-directory scan): an existing entry that
        // already serves this host is left untouched — never edit, never bump the shared timestamps.
        foreach (var file in Directory.GetFiles(registryRoot, "*.json", SearchOption.TopDirectoryOnly))
        {
            if (string.Equals(Path.GetFileName(file), "Sites.json", StringComparison.OrdinalIgnoreCase))
                continue; // Forget's apps catalog that lives under Sites/ — not a per-site registry entry
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("directory", out var d)
                    && d.ValueKind == JsonValueKind.String
                    && string.Equals(d.GetString()?.Trim(), siteHost, StringComparison.OrdinalIgnoreCase))
                {
                    progress?.Report($"[provision] registry entry for '{siteHost}' already present ({Path.GetFileName(file)}) — skip.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                progress?.Report($"[provision] WARNING: unreadable registry file '{Path.GetFileName(file)}' ignored: {ex.Message}");
            }
        }

        // Site name = the site's own configured display name from its settings.xml <Name>.
        // An absent or unreadable settings.xml falls back to directory naming.
        var (seedSiteName, seedAliases) = ReadSiteNameAndAliases(Path.Combine(siteDir, "settings.xml"));

        // Aliases: the seed's Aliases.VirtualUrls (IsRedirect carried), deduped case-insensitively, the primary
        // siteHost first. For localhost (the default site) the machine's local addresses are appended: migrated
        // topologies address the default site by the box's own IP, not loopback.
        var aliases = new List<(string Host, bool IsRedirect)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        aliases.Add((siteHost, IsRedirect: false));
        seen.Add(siteHost);
        foreach (var (host, isRedirect) in seedAliases)
        {
            var trimmed = host.Trim();
            if (trimmed.Length > 0 && seen.Add(trimmed))
                aliases.Add((trimmed, isRedirect));
        }
        if (string.Equals(siteHost, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var localAddress in LocalUnicastAddresses(progress))
            {
                if (seen.Add(localAddress))
                    aliases.Add((localAddress, IsRedirect: false));
            }
        }

        var installationId = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        // The site registry document (camelCase, null siblings).
        using var bytes = new MemoryStream();
        using (var writer = new Utf8JsonWriter(bytes, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schemaVersion", 1);
            writer.WriteString("installationId", installationId);
            writer.WriteString("siteId", siteId);
            writer.WriteString("directory", siteHost);
            writer.WriteString("displayName", string.IsNullOrEmpty(seedSiteName) ? siteHost : seedSiteName);
            writer.WriteBoolean("enabled", true);
            writer.WriteBoolean("localOnly", false);
            writer.WriteStartArray("aliases");
            foreach (var (host, isRedirect) in aliases)
            {
                writer.WriteStartObject();
                writer.WriteString("host", host);
                writer.WriteBoolean("isRedirect", isRedirect);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartObject("owner");
            writer.WriteString("appId", siteId);
            writer.WriteString("appName", "management-site");
            writer.WriteNull("organizationId");
            writer.WriteNull("organizationName");
            writer.WriteNull("solutionId");
            writer.WriteNull("solutionName");
            // Stamp the same sentinel RegisterProvisionedApps uses for the registered base apps.
            writer.WriteString("version", SeedVersion);
            writer.WriteEndObject();
            writer.WriteString("source", "installed");
            writer.WriteString("createdAtUtc", now);
            writer.WriteString("updatedAtUtc", now);
            writer.WriteNull("warnings");
            writer.WriteEndObject();
        }

        var finalPath = Path.Combine(registryRoot, $"{installationId}.json");
        var temp = finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes.ToArray());
            File.Move(temp, finalPath);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }

        progress?.Report($"[provision] managed site '{siteHost}' registered → Sites/{installationId}.json " +
            $"(siteId={siteId}, source=installed, owner version {SeedVersion})");
        return finalPath;
    }

    /// <summary>
    /// Name + aliases from the seed's <c>settings.xml</c> (Forget Instances.Storage shape:
    /// <c>&lt;Application&gt;&lt;Name&gt;…&lt;/Name&gt;&lt;Aliases&gt;&lt;AliasInstance&gt;&lt;VirtualUrl&gt;http://host&lt;/VirtualUrl&gt;&lt;IsRedirect&gt;false&lt;/IsRedirect&gt;&lt;/AliasInstance&gt;…&lt;/Aliases&gt;&lt;/Application&gt;</c>).
    /// The name is null for an absent file or an unparseable document; the aliases are empty when the file is
    /// absent, lacks Aliases, or cannot be parsed — never throws. Each alias keeps its <c>VirtualUrl</c> text
    /// as written and carries its redirect flag.</summary>
    private static (string? Name, List<(string Host, bool IsRedirect)> Aliases) ReadSiteNameAndAliases(string settingsPath)
    {
        var aliases = new List<(string Host, bool IsRedirect)>();
        if (!File.Exists(settingsPath))
            return (null, aliases);
        try
        {
            var root = XDocument.Load(settingsPath).Root;
            if (root == null)
                return (null, aliases);

            var name = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value.Trim();

            var aliasesElement = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Aliases");
            if (aliasesElement != null)
            {
                foreach (var instance in aliasesElement.Elements())
                {
                    var url = instance.Elements().FirstOrDefault(e => e.Name.LocalName == "VirtualUrl")?.Value;
                    if (string.IsNullOrWhiteSpace(url))
                        continue;
                    var isRedirectText = instance.Elements().FirstOrDefault(e => e.Name.LocalName == "IsRedirect")?.Value;
                    var isRedirect = bool.TryParse(isRedirectText?.Trim(), out var r) && r;
                    aliases.Add((url!, isRedirect));
                }
            }
            return (name, aliases);
        }
        catch
        {
            return (null, aliases);
        }
    }

    /// <summary>
    /// The machine's operational unicast IPv4 addresses, excluding loopback — for the default console site
    /// ("localhost"), which migrated topologies address by the box's own IP.
    /// Enumeration failures report a warning and yield what was gathered; never throws.
    /// </summary>
    private static List<string> LocalUnicastAddresses(IProgress<string> progress)
    {
        var addresses = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address == null || address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                        continue;
                    var text = address.ToString();
                    if (!addresses.Contains(text))
                        addresses.Add(text);
                }
            }
        }
        catch (Exception ex)
        {
            progress?.Report($"[provision] WARNING: local addresses could not be enumerated for the console site: {ex.Message}");
        }
        return addresses;
    }

    // ----- instance-first seed resolution + base-app provisioning -----

    /// <summary>
    /// Resolves the instance directory within a seed root. Accepts an instance-first root
    /// (<c>seedRoot/Apps/Instance/Default</c>, or the first child under <c>Apps/Instance</c>), a hand-made
    /// instance root that IS the instance dir (carries <c>Applications/</c> or <c>Sites/</c>), or null when
    /// nothing matches — the caller skips base-app provisioning gracefully.
    /// </summary>
    private static string? ResolveSeedInstanceDir(string seedRoot)
    {
        // 1) Instance-first root: seedRoot/Apps/Instance/<name>. Prefer the "Default" instance if present.
        var seedApps = Path.Combine(seedRoot, "Apps", "Instance");
        if (Directory.Exists(seedApps))
        {
            var children = Directory.GetDirectories(seedApps);
            return children.FirstOrDefault(d => string.Equals(Path.GetFileName(d), "Default", StringComparison.OrdinalIgnoreCase))
                ?? children.FirstOrDefault();
        }
        // 2) The seed root itself IS an instance dir: it carries Applications/ (apps) or Sites/ (sites).
        if (Directory.Exists(Path.Combine(seedRoot, "Applications")) || Directory.Exists(Path.Combine(seedRoot, "Sites")))
            return seedRoot;
        return null;
    }

    /// <summary>
    /// Recursive directory copy, overwriting existing files. <c>curate</c> drops the skip set: directories
    /// whose first segment is in <c>CurateSkipDirs</c> (logs, caches, downloads, backups, the recycle dir)
    /// and archive/backup/log files by extension.
    /// </summary>
    private static void CopyTree(string src, string dst, CancellationToken ct, bool curate = false)
    {
        Directory.CreateDirectory(dst);
        foreach (var dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            if (curate && ShouldSkipDir(src, dir)) continue;
            Directory.CreateDirectory(ReplacePrefix(dir, src, dst));
        }
        foreach (var file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            if (curate && (ShouldSkipDir(src, Path.GetDirectoryName(file)!) || CurateSkipExt.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)))
                continue;
            var target = ReplacePrefix(file, src, dst);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static string ReplacePrefix(string path, string src, string dst)
        => dst + path.Substring(src.Length);

    /// <summary>True when <paramref name="dir"/> (a path under <paramref name="root"/>) lies under a directory name in <c>CurateSkipDirs</c>.</summary>
    private static bool ShouldSkipDir(string root, string dir)
    {
        var rel = dir.Length > root.Length ? dir.Substring(root.Length).TrimStart('\\', '/') : string.Empty;
        if (rel.Length == 0) return false;
        var firstSep = rel.IndexOfAny(new[] { '\\', '/' });
        var first = firstSep < 0 ? rel : rel.Substring(0, firstSep);
        return CurateSkipDirs.Contains(first, StringComparer.OrdinalIgnoreCase);
    }

    private static readonly string[] CurateSkipDirs = { "Logs", "Cache", "Downloads", "Backup", "_recycle" };
    private static readonly string[] CurateSkipExt = { ".rar", ".zip", ".bak", ".log" };
}
