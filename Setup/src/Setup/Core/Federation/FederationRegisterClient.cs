using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Setup.Core.Diagnostics;
using Setup.Core.Serialization;

namespace Setup.Core.Federation;

/// <summary>
/// Calls MAIN's registration gate.
///
/// The call goes to the fixed management-port path
/// <c>POST {mainServiceUrl}/gate/runtimeservice/Federation.Register</c>.
///
/// <para>
/// A 200 answer with an empty body is not treated as a transport failure. It means this MAIN instance does not
/// expose Federation.Register, and it is reported as its own cause.
/// </para>
/// </summary>
public sealed class FederationRegisterClient
{
    /// <summary>Management-port path of the registration call.</summary>
    public const string RegisterGatePath = "/gate/runtimeservice/Federation.Register";

    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Sends the registration and reports the outcome in words an operator can act on. This is the first
    /// authenticated call the node makes, so every failure branch names what to look at.
    /// </summary>
    public async Task<FederationRegisterResult> RegisterAsync(
        string mainServiceUrl,
        FederationRegisterRequest payload,
        IProgress<string>? log,
        CancellationToken ct)
    {
        // Validation runs before any network work, so a bad request fails without contacting MAIN;
        // each check returns the same failure code with a different detail.
        if (string.IsNullOrWhiteSpace(mainServiceUrl))
            return Fail("no MAIN service URL was supplied.");
        if (payload is null)
            return Fail("no registration payload was supplied.");
        if (string.IsNullOrWhiteSpace(payload.NodeFingerprint))
            return Fail("the node fingerprint is empty — MAIN would not be able to de-duplicate this node.");
        if (string.IsNullOrWhiteSpace(payload.BaseUrl))
            return Fail("the node base URL is empty — MAIN would have no address to call back on.");

        var gateUrl = BuildGateUrl(mainServiceUrl);

        string body;
        try
        {
            // Serialization goes through the source-generated context, so
            // FederationRegisterRequest must stay registered there or this fails at runtime.
            body = JsonSerializer.Serialize(payload, SetupJsonContext.Default.FederationRegisterRequest);
        }
        catch (Exception ex)
        {
            return Fail($"the registration payload could not be serialized: {ex.Message}");
        }

        log?.Report($"[federation] registering with MAIN → {gateUrl}");

        try
        {
            // A fresh client per call keeps the 30 s timeout local to this one request.
            using var http = new HttpClient { Timeout = CallTimeout };
            using var request = new HttpRequestMessage(HttpMethod.Post, gateUrl)
            {
                Content = new StringContent(body, new UTF8Encoding(false), "application/json"),
            };

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status check so both paths have it; a non-success answer
            // is reported by code and reason phrase only, without the body text.
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Fail($"MAIN answered HTTP {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            return ParseEnvelope(raw);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Fail("the install was cancelled while registering.");
        }
        catch (TaskCanceledException)
        {
            // Only the HTTP client timeout reaches here — the caller's token is checked above.
            return Fail($"MAIN did not answer within {CallTimeout.TotalSeconds:0} s. Is the management port open on that machine?");
        }
        catch (HttpRequestException ex)
        {
            return Fail($"MAIN could not be reached: {ex.Message}");
        }
        catch (Exception ex)
        {
            return Fail($"unexpected error while registering: {ex.Message}");
        }
    }

    /// <summary>
    /// Accepts either the MAIN service URL (e.g. <c>http://10.0.0.5:56568</c>) or the full registration URL,
    /// and appends <see cref="RegisterGatePath"/> if missing.
    /// </summary>
    private static string BuildGateUrl(string mainServiceUrl)
    {
        var trimmed = mainServiceUrl.Trim().TrimEnd('/');

        // Already the full registration URL.
        if (trimmed.EndsWith(RegisterGatePath, StringComparison.OrdinalIgnoreCase))
            return trimmed;

        return trimmed + RegisterGatePath;
    }

    /// <summary>
    /// MAIN's envelope carries <c>Status</c> and <c>Data</c>. A success reads <c>Status</c> not false with the
    /// payload in <c>Data</c>; a refusal reads <c>Status=false</c> or <c>Data</c> absent, with the reason in
    /// <c>Message</c> / <c>Errors</c>.
    /// </summary>
    private static FederationRegisterResult ParseEnvelope(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // 200 OK with an empty body: the gate name is not registered on this MAIN. The request reached
            // a live MAIN, which replied, so this is reported as an incompatibility, not as unreachable.
            return Fail(
                "MAIN answered 200 with an EMPTY body. That is what an unregistered gate name looks like: the " +
                "MAIN instance is running an Application.Service build that does not expose Federation.Register. " +
                "Update MAIN, then approve this node manually or re-run setup.");
        }

        JsonDocument envelope;
        try
        {
            // A leading byte-order mark would make JsonDocument.Parse throw, so it is stripped
            // before parsing; only U+FEFF at either end is removed.
            envelope = JsonDocument.Parse(raw.Trim('\uFEFF'));
        }
        catch (JsonException ex)
        {
            return Fail($"MAIN answered with a body that is not JSON ({ex.Message}).");
        }

        // JsonDocument rents pooled buffers; every return below must happen inside this block so
        // the document is disposed.
        using (envelope)
        {
            var root = envelope.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail("MAIN answered with a JSON value that is not an envelope object.");

            // An explicit Status=false is a refusal even when a (empty) Data object is present.
            var status = FindMember(root, "Status");
            if (status is { ValueKind: JsonValueKind.False })
                return Fail(DescribeRefusal(root));

            var data = FindMember(root, "Data");
            // A missing Data, or Data that is null, an array or a scalar, counts as a refusal even
            // when Status is absent or true.
            if (data is null || data.Value.ValueKind != JsonValueKind.Object)
                return Fail(DescribeRefusal(root));

            var nodeId = ReadString(data.Value, "NodeId");
            var nodeStatus = ReadString(data.Value, "Status");
            // Status may be blank, which falls back to "Pending", but a success with no NodeId is
            // never reported as Ok.
            if (string.IsNullOrWhiteSpace(nodeId))
                return Fail("MAIN accepted the call but returned no NodeId.");

            return new FederationRegisterResult
            {
                Ok = true,
                NodeId = nodeId,
                Status = string.IsNullOrWhiteSpace(nodeStatus) ? "Pending" : nodeStatus,
            };
        }
    }

    private static string DescribeRefusal(JsonElement root)
    {
        // Message wins over Errors; only string entries of Errors are joined with "; ", e.g. ["a",
        // 5, "b"] gives "a; b".
        var message = ReadString(root, "Message");
        if (!string.IsNullOrWhiteSpace(message))
            return $"MAIN refused the registration: {message}";

        var errors = FindMember(root, "Errors");
        if (errors is { ValueKind: JsonValueKind.Array } arr)
        {
            var sb = new StringBuilder();
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.String) continue;
                if (sb.Length > 0) sb.Append("; ");
                sb.Append(e.GetString());
            }
            if (sb.Length > 0)
                return $"MAIN refused the registration: {sb}";
        }

        return "MAIN refused the registration and gave no reason.";
    }

    /// <summary>Case-insensitive member lookup.</summary>
    private static JsonElement? FindMember(JsonElement element, string name)
    {
        // FindMember returns the first match ignoring case, so "status" and "Status" in one object
        // resolve to whichever comes first.
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop.Value;
        }

        return null;
    }

    private static string ReadString(JsonElement element, string name)
    {
        var value = FindMember(element, name);
        if (value is null)
            return string.Empty;
        // A member present with a non-string value, such as a numeric NodeId, reads as empty.
        return value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Every failure shares this one code; callers tell causes apart only by FailureDetail.
    /// </summary>
    private static FederationRegisterResult Fail(string detail) => new()
    {
        Ok = false,
        FailureCode = FederationErrorCodes.RegisterFailed,
        FailureDetail = detail,
    };

    /// <summary>
    /// Best-effort local LAN IPv4 of this machine. Uses the standard trick of "connecting" a UDP socket to a
    /// public address (no packet is sent) and reading back which local endpoint the OS would route from.
    /// Returns <c>string.Empty</c> when no route is available — never throws on an offline machine.
    /// </summary>
    public static string ResolveLocalIPv4()
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket only selects a route, so no traffic is sent; the port number
            // has no meaning beyond being valid.
            socket.Connect("8.8.8.8", 65530);
            if (socket.LocalEndPoint is IPEndPoint ip)
                return ip.Address.ToString();
        }
        catch (Exception) { }

        return string.Empty;
    }
}
