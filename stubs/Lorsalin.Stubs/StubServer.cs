// Stand-in for the three remotes the installer (Setup/) talks to and that cannot be had here:
//  - the Store: framework releases (GET /api/framework/release?category=X), base-app catalog
//    (GET /api/instance/baseapps), install grants (POST /api/instance/install, Bearer; answers 402
//    unless a test granted the app in-process through Grant) and downloads (GET /download/{token},
//    Range → 206, Bearer of the request that issued the URL);
//  - a NuGet v3 flat container: GET /feed/{id}/{ver}/{id}.{ver}.nupkg, and GET /keyed-feed/... the
//    same packages behind the X-NuGet-ApiKey header (mapped only when a feed API key is given);
//  - a MAIN instance: POST /gate/runtimeservice/Federation.Identity, GET /federation/whoami,
//    POST /gate/runtimeservice/Federation.Register (nodes kept in memory).
// Everything is built from the content folder on each request:
//  <content>/framework/<Category>/   manifest.json + tree → release zip; blank Packages[].Sha256 are
//                                    filled from the NuGetPackages/{Id}.{Version}.nupkg it carries
//  <content>/apps/<Name>/<Version>/  app tree → .crpck with entries under Applications/<Name>/<Version>/
//                                    and a manifest.json {Name, Version, Checksum:{Files}}
//  <content>/feed/<Id>/<Version>/    package tree → {id}.{ver}.nupkg
// Any folder whose name ends in ".nupkg" is zipped into a file of that name. Zips are deterministic
// (sorted entries, fixed time); manifest.sig.store is the base64 DER ECDSA P-256/SHA-256 signature of
// the exact manifest.json bytes with a key pair made at start (SPKI in StorePublicKeyBase64).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lorsalin.Stubs;

/// <summary>Options of the stand-in's MAIN and feed roles.</summary>
public sealed class StubOptions
{
    /// <summary>InstanceName the MAIN identity answers with.</summary>
    public string MainName { get; set; } = "main";

    /// <summary>When set, /keyed-feed/ is served and requires this value in <see cref="StubServer.FeedApiKeyHeader"/>.</summary>
    public string? FeedApiKey { get; set; }
}

/// <summary>A running stand-in; start it with <see cref="StartAsync"/>.</summary>
public sealed class StubServer : IAsyncDisposable
{
    public const string FrameworkReleasePath = "/api/framework/release";
    public const string FeedPath = "/feed";
    public const string KeyedFeedPath = "/keyed-feed";
    public const string FeedApiKeyHeader = "X-NuGet-ApiKey";

    private static readonly JsonSerializerOptions JsonOut = new()
    {
        PropertyNamingPolicy = null,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    private static readonly DateTimeOffset ZipTime = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly WebApplication _app;
    private readonly string _content;
    private readonly StubOptions _options;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ConcurrentDictionary<string, bool> _grants = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (byte[] Bytes, string? Bearer, string Name)> _downloads = new();
    private readonly ConcurrentDictionary<string, string> _nodes = new(StringComparer.Ordinal);

    private StubServer(WebApplication app, string content, StubOptions options)
    {
        _app = app;
        _content = content;
        _options = options;
        StorePublicKeyBase64 = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Root URL it listens on, without a trailing slash (the real port when started on port 0).</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>Base64 SPKI DER of the Store's ECDSA P-256 key that signs every package.</summary>
    public string StorePublicKeyBase64 { get; }

    /// <summary>InstanceId the MAIN identity answers with.</summary>
    public string InstanceId { get; } = Guid.NewGuid().ToString();

    /// <summary>Marks an app paid for an instance: the only way an install answers other than 402.</summary>
    public void Grant(string instanceId, string appId) => _grants[instanceId + "\n" + appId] = true;

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        _key.Dispose();
    }

    /// <summary>Starts listening on <paramref name="url"/> (port 0 picks a free one) and serves <paramref name="contentDir"/>.</summary>
    public static async Task<StubServer> StartAsync(string contentDir, string url = "http://127.0.0.1:0", StubOptions? options = null)
    {
        var content = Path.GetFullPath(contentDir);
        if (!Directory.Exists(content)) throw new DirectoryNotFoundException("Content folder not found: " + content);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        var server = new StubServer(builder.Build(), content, options ?? new StubOptions());
        server.Map();
        await server._app.StartAsync();
        server.BaseUrl = server._app.Urls.First().TrimEnd('/');
        return server;
    }

    private void Map()
    {
        _app.MapGet(FrameworkReleasePath, (HttpContext ctx, string? category) =>
        {
            if (string.IsNullOrWhiteSpace(category)) return Envelope(400, null, "Query parameter 'category' is required.");
            var dir = Child(Path.Combine(_content, "framework"), category);
            if (dir is null || !File.Exists(Path.Combine(dir, "manifest.json")))
                return Envelope(404, null, $"No framework release for category '{category}'.");
            var tree = Tree(dir).Where(e => e.Name is not ("manifest.json" or "manifest.sig.store")).ToList();
            var manifest = FillPackageHashes(File.ReadAllBytes(Path.Combine(dir, "manifest.json")), tree);
            var version = JsonNode.Parse(manifest, new JsonNodeOptions { PropertyNameCaseInsensitive = true })?["Version"]?.GetValue<string>();
            var zip = Zip(tree.Append(("manifest.json", manifest, 0)).Append(("manifest.sig.store", Sign(manifest), 0)));
            var name = Path.GetFileName(dir);
            return Envelope(200, new
            {
                Version = version,
                Category = name,
                DownloadUrl = Offer(zip, Bearer(ctx), name + ".zip"),
                Sha256 = Sha256Hex(zip),
                SizeBytes = (long)zip.Length,
            }, null);
        });

        _app.MapGet("/api/instance/baseapps", () => Results.Json(new
        {
            Apps = Dirs(Path.Combine(_content, "apps"))
                .Where(d => Dirs(d).Length > 0)
                .Select(d => new { Name = Path.GetFileName(d), AppKey = Path.GetFileName(d), LatestVersion = Latest(d) }),
            StorePackagePublicKeyBase64 = StorePublicKeyBase64,
        }, JsonOut));

        _app.MapPost("/api/instance/install", async (HttpContext ctx) =>
        {
            var bearer = Bearer(ctx);
            if (bearer is null) return Envelope(401, null, "An instance Bearer token is required.");
            JsonNode? body;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { return Envelope(400, null, "The body is not JSON."); }
            string? instanceId = Text(body, "InstanceId"), appId = Text(body, "AppId"), version = Text(body, "Version");
            if (string.IsNullOrWhiteSpace(instanceId) || string.IsNullOrWhiteSpace(appId))
                return Envelope(400, null, "InstanceId and AppId are required.");
            var appDir = Child(Path.Combine(_content, "apps"), appId);
            if (appDir is null) return Envelope(404, null, $"Unknown app '{appId}'.");
            var name = Path.GetFileName(appDir);
            if (!_grants.ContainsKey(instanceId + "\n" + name))
                return Envelope(402, null, $"App '{name}' is not paid for instance '{instanceId}'.");
            var versionDir = Child(appDir, version ?? Latest(appDir) ?? string.Empty);
            if (versionDir is null) return Envelope(404, null, $"App '{name}' has no version '{version}'.");
            var crpck = Crpck(name, Path.GetFileName(versionDir), versionDir);
            return Envelope(200, new
            {
                DownloadUrl = Offer(crpck, bearer, name + ".crpck"),
                ManifestSha256 = Sha256Hex(crpck),
                LicenseJwt = Jwt(instanceId, name, Path.GetFileName(versionDir)),
            }, null);
        });

        _app.MapGet("/download/{token}", (HttpContext ctx, string token) =>
        {
            if (!_downloads.TryGetValue(token, out var d)) return Results.NotFound();
            if (d.Bearer is not null && Bearer(ctx) is var b && b != d.Bearer)
                return Envelope(b is null ? 401 : 403, null, "This download needs the Bearer token it was issued to.");
            return Results.File(d.Bytes, "application/octet-stream", d.Name, enableRangeProcessing: true);
        });

        _app.MapGet(FeedPath + "/{id}/{version}/{file}", (string id, string version, string file) => Nupkg(id, version, file));
        if (_options.FeedApiKey is { } apiKey)
        {
            _app.MapGet(KeyedFeedPath + "/{id}/{version}/{file}", (HttpContext ctx, string id, string version, string file) =>
                ctx.Request.Headers[FeedApiKeyHeader] == apiKey ? Nupkg(id, version, file) : Results.StatusCode(401));
        }

        _app.MapPost("/gate/runtimeservice/Federation.Identity", () => Results.Json(new
        {
            Success = true,
            Data = new
            {
                Product = "lorsalin",
                Role = "main",
                InstanceName = _options.MainName,
                InstanceId,
                FrameworkVersion = FrameworkVersion(),
                ApiVersion = 1,
                ManagementUiPort = new Uri(BaseUrl).Port,
            },
            Message = (string?)null,
        }, JsonOut));

        _app.MapGet("/federation/whoami", () => Results.Json(new { product = "lorsalin", serviceUrl = BaseUrl }, JsonOut));

        _app.MapPost("/gate/runtimeservice/Federation.Register", async (HttpContext ctx) =>
        {
            JsonNode? body = null;
            try { body = await JsonNode.ParseAsync(ctx.Request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { }
            var errors = new List<string>();
            if (body is not JsonObject) errors.Add("The body is not a JSON object.");
            var fingerprint = Text(body, "NodeFingerprint");
            if (string.IsNullOrWhiteSpace(fingerprint)) errors.Add("NodeFingerprint is required.");
            var baseUrl = Text(body, "BaseUrl");
            if (string.IsNullOrWhiteSpace(baseUrl)) errors.Add("BaseUrl is required.");
            else if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var callback) || callback.Scheme is not ("http" or "https"))
                errors.Add($"BaseUrl '{baseUrl}' is not an absolute http(s) URL MAIN can call back on.");
            if (errors.Count > 0) return Results.Json(new { Status = false, Errors = errors }, JsonOut);
            var nodeId = _nodes.GetOrAdd(fingerprint!, _ => Guid.NewGuid().ToString());
            return Results.Json(new { Status = true, Data = new { NodeId = nodeId, Status = "Pending" } }, JsonOut);
        });
    }

    private IResult Nupkg(string id, string version, string file)
    {
        var dir = Child(Path.Combine(_content, "feed"), id) is { } idDir ? Child(idDir, version) : null;
        if (dir is null || !string.Equals(file, $"{id}.{version}.nupkg", StringComparison.OrdinalIgnoreCase))
            return Results.NotFound();
        return Results.File(Zip(Tree(dir)), "application/octet-stream");
    }

    /// <summary>The .crpck: the app tree under Applications/{name}/{version}/, its checksum table and the Store signature.</summary>
    private byte[] Crpck(string name, string version, string dir)
    {
        var tree = Tree(dir, $"Applications/{name}/{version}/");
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Name = name,
            Version = version,
            Checksum = new { Files = tree.ToDictionary(e => e.Name, e => Sha256Hex(e.Data)) },
        }, new JsonSerializerOptions { WriteIndented = true });
        return Zip(tree.Append(("manifest.json", manifest, 0)).Append(("manifest.sig.store", Sign(manifest), 0)));
    }

    /// <summary>Fills blank Packages[].Sha256 from the tree's NuGetPackages/{Id}.{Version}.nupkg; unchanged bytes otherwise.</summary>
    private static byte[] FillPackageHashes(byte[] manifest, List<(string Name, byte[] Data, int Mode)> tree)
    {
        var root = JsonNode.Parse(manifest, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        var changed = false;
        foreach (var package in (root?["Packages"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (!string.IsNullOrWhiteSpace(Text(package, "Sha256"))) continue;
            var file = $"NuGetPackages/{Text(package, "Id")}.{Text(package, "Version")}.nupkg";
            var entry = tree.FirstOrDefault(e => string.Equals(e.Name, file, StringComparison.OrdinalIgnoreCase));
            if (entry.Data is null) continue;
            package["Sha256"] = Sha256Hex(entry.Data);
            changed = true;
        }
        return changed ? Encoding.UTF8.GetBytes(root!.ToJsonString(new JsonSerializerOptions { WriteIndented = true })) : manifest;
    }

    private string FrameworkVersion()
    {
        var dir = Child(Path.Combine(_content, "framework"), "Framework");
        var path = dir is null ? null : Path.Combine(dir, "manifest.json");
        return path is not null && File.Exists(path)
            ? Text(JsonNode.Parse(File.ReadAllBytes(path), new JsonNodeOptions { PropertyNameCaseInsensitive = true }), "Version") ?? string.Empty
            : string.Empty;
    }

    private byte[] Sign(byte[] manifest) =>
        Encoding.ASCII.GetBytes(Convert.ToBase64String(
            _key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));

    /// <summary>An ES256 licence token for the grant, signed with the Store key.</summary>
    private string Jwt(string instanceId, string appId, string version)
    {
        var head = System.Buffers.Text.Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "JWT" }));
        var body = System.Buffers.Text.Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(
            new { sub = instanceId, app = appId, ver = version, iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
        var signature = _key.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256);
        return head + "." + body + "." + System.Buffers.Text.Base64Url.EncodeToString(signature);
    }

    /// <summary>Keeps the bytes for download and answers their absolute URL, bound to the caller's Bearer if it sent one.</summary>
    private string Offer(byte[] bytes, string? bearer, string name)
    {
        var token = Guid.NewGuid().ToString("N");
        _downloads[token] = (bytes, bearer, name);
        return BaseUrl + "/download/" + token;
    }

    private static IResult Envelope(int status, object? data, string? message) =>
        Results.Json(new { Success = status == 200, Data = data, Message = message }, JsonOut, statusCode: status);

    private static string? Bearer(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7 ? header[7..].Trim() : null;
    }

    private static string? Text(JsonNode? node, string name) =>
        node is JsonObject o && o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string[] Dirs(string dir) => Directory.Exists(dir) ? Directory.GetDirectories(dir) : [];

    /// <summary>The subfolder named <paramref name="name"/> (any case); listed, never combined, so a name cannot climb out.</summary>
    private static string? Child(string dir, string name) =>
        Dirs(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));

    private static string? Latest(string appDir) =>
        Dirs(appDir).Select(Path.GetFileName)
            .OrderBy(v => Version.TryParse(v, out var parsed) ? parsed : new Version())
            .ThenBy(v => v, StringComparer.Ordinal)
            .LastOrDefault();

    /// <summary>Every file under <paramref name="dir"/> as a zip entry name; a "*.nupkg" folder becomes one zipped entry.</summary>
    private static List<(string Name, byte[] Data, int Mode)> Tree(string dir, string prefix = "")
    {
        var entries = Directory.GetFiles(dir)
            .Select(f => (prefix + Path.GetFileName(f), File.ReadAllBytes(f), OperatingSystem.IsWindows() ? 0 : (int)File.GetUnixFileMode(f)))
            .ToList();
        foreach (var sub in Directory.GetDirectories(dir))
        {
            var name = prefix + Path.GetFileName(sub);
            if (name.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase)) entries.Add((name, Zip(Tree(sub)), 0));
            else entries.AddRange(Tree(sub, name + "/"));
        }
        return entries;
    }

    private static byte[] Zip(IEnumerable<(string Name, byte[] Data, int Mode)> entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, data, mode) in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = ZipTime;
                if (mode != 0) entry.ExternalAttributes = mode << 16;
                using var stream = entry.Open();
                stream.Write(data);
            }
        }
        return buffer.ToArray();
    }

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
