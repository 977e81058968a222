using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Setup.Core.Federation;

namespace Setup.Core.Input;

/// <summary>
/// Step 6's confirmation that a MAIN URL names a Lorsalin MAIN instance — an HTTP POST to the
/// instance's <c>/gate/runtimeservice/Federation.Identity</c> identity gate, with the
/// <c>/federation/whoami</c> discovery endpoint as fallback to find the instance's service URL.
///
/// NEVER THROWS. The caller (<see cref="InstallInputResolver"/>) needs a verdict it can turn
/// into a failed input, and a probe that raised on a dead host would kill the whole
/// installation instead of saying which input was refused and why.
/// </summary>
public sealed class MainInstanceProbe : IMainInstanceProbe
{
    /// <summary>
    /// The product and role an identified MAIN must report.
    /// </summary>
    private const string ExpectedProduct = "lorsalin";
    /// <summary>
    /// Like the product, the role is compared ignoring case.
    /// </summary>
    private const string ExpectedRole = "main";

    /// <summary>The identity gate's invoke path.</summary>
    private const string IdentityGatePath = "/gate/runtimeservice/Federation.Identity";

    /// <summary>
    /// The federation discovery fallback: it may name the service URL of the instance even
    /// when the typed address's own gate cannot be reached.
    /// </summary>
    private const string WhoAmIPath = "/federation/whoami";

    /// <summary>
    /// Applied to each request separately. One Probe makes up to three requests (identity, whoami,
    /// identity at the service URL), so the worst case is about three times this value.
    /// </summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    private readonly TimeSpan _timeout;

    /// <summary>Test seam: an injected handler replaces the network.</summary>
    private readonly HttpMessageHandler? _handler;

    public MainInstanceProbe(TimeSpan? timeout = null)
    {
        _timeout = timeout ?? DefaultTimeout;
    }

    internal MainInstanceProbe(HttpMessageHandler handler, TimeSpan? timeout = null)
    {
        _handler = handler;
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>
    /// disposeHandler is false so an injected handler survives each per-request client and can be
    /// reused across probes.
    /// </summary>
    private HttpClient CreateClient() =>
        _handler is null
            ? new HttpClient { Timeout = _timeout }
            : new HttpClient(_handler, disposeHandler: false) { Timeout = _timeout };

    /// <param name="url">An absolute http/https URL, already normalised by the caller.</param>
    public MainProbeResult Probe(string url)
    {
        // A whitespace URL fails here before any request is sent.
        if (string.IsNullOrWhiteSpace(url))
            return Fail(InstallInputErrorCodes.MainUrlInvalid, "No MAIN instance URL was supplied.");

        // 1. Native gate — the address that answers Federation.Identity speaks for itself.
        var outcome = AskIdentity(url);
        // An Identified answer at the typed URL is recorded as that URL itself, not as any address
        // discovery might give.
        if (outcome.Kind == IdentityKind.Identified) return Accept(outcome, url);
        // A definite wrong-product or wrong-role answer ends the probe. Discovery is only tried
        // when the gate gave no usable answer.
        if (outcome.Kind == IdentityKind.Rejected) return Fail(outcome.Code!, outcome.Detail!);

        // 2. Federation discovery — the URL may point near the instance; its WhoAmI answers
        //    with the service URL, which must then pass its own native gate.
        var discovery = AskWhoAmI(url);
        // Any HTTP response counts as answered, including an error status. This is what separates
        // "unreachable" from "wrong machine" below.
        bool discoveryAnswered = discovery.Answered;
        // Discovery is only trusted when it claims the Lorsalin product and names a service URL.
        // Even then, that URL must pass the identity gate itself before it is accepted.
        if (discovery.Answered && discovery.IsLorsalin && !string.IsNullOrWhiteSpace(discovery.ServiceUrl))
        {
            outcome = AskIdentity(discovery.ServiceUrl!);
            if (outcome.Kind == IdentityKind.Identified)
                return Accept(outcome, discovery.ServiceUrl!);
            if (outcome.Kind == IdentityKind.Rejected)
                return Fail(outcome.Code!, outcome.Detail!);
            return Fail(InstallInputErrorCodes.MainUrlNotLorsalin,
                $"'{url}' reports its service URL as '{discovery.ServiceUrl}', but that address did not answer the " +
                $"Federation.Identity gate ({outcome.Detail}).");
        }

        // Distinguish "not HTTP at all" from "HTTP but not a Lorsalin instance": the former is
        // an unreachable MAIN, the latter is the wrong machine.
        if (outcome.Kind == IdentityKind.NoAnswer && !discoveryAnswered)
            return Fail(InstallInputErrorCodes.MainUrlUnreachable, $"'{url}' did not answer ({outcome.Detail}).");

        // Reached when the gate answered without a readable identity, or when the gate gave no
        // answer but whoami did respond.
        return Fail(InstallInputErrorCodes.MainUrlNotLorsalin,
            $"'{url}' answered over HTTP but is not a Lorsalin instance: the Federation.Identity " +
            $"gate returned nothing and {WhoAmIPath} did not identify a Lorsalin host " +
            $"({outcome.Detail}).");
    }

    // ------------------------------------------------------------------ probes

    private IdentityOutcome AskIdentity(string baseUrl)
    {
        string body;
        try
        {
            using var client = CreateClient();
            // The trailing slash is trimmed so the gate path never follows a double slash. The
            // status code is not checked; an error body is read like any other and usually ends as
            // NoGate.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl.TrimEnd('/')}{IdentityGatePath}")
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json"),
            };
            // Send is synchronous, and the client's Timeout bounds it. A timeout lands in the
            // catch as NoAnswer.
            using var response = client.Send(request);
            body = ReadBody(response);
        }
        catch (Exception ex)
        {
            // DNS failure, refused connection, TLS fault, timeout — all "did not answer".
            return new IdentityOutcome(IdentityKind.NoAnswer, null, null, detail: ex.Message);
        }

        // The host responded but said nothing. That is NoGate, not NoAnswer, so discovery is still
        // tried.
        if (string.IsNullOrWhiteSpace(body))
            return new IdentityOutcome(IdentityKind.NoGate, null, null,
                detail: "the Federation.Identity gate returned an empty body");

        // Unwrap the {Success,Data,…} envelope; an answer without one is read as is.
        FederationIdentityResponse identity;
        try
        {
            using var document = JsonDocument.Parse(body);
            // The "Data" member is matched ignoring case and is only unwrapped when it is an
            // object. Otherwise the root itself is read as the identity.
            var payload = TryGetMember(document.RootElement, "Data", out var data) && data.ValueKind == JsonValueKind.Object
                ? data
                : document.RootElement;
            // A JSON array or scalar at this level cannot carry an identity.
            if (payload.ValueKind != JsonValueKind.Object)
                return new IdentityOutcome(IdentityKind.NoGate, null, null,
                    detail: "the Federation.Identity gate returned no identity object");

            identity = ReadIdentity(payload);
        }
        catch (Exception ex)
        {
            return new IdentityOutcome(IdentityKind.NoGate, null, null,
                detail: $"the Federation.Identity answer was not readable JSON ({ex.Message})");
        }

        // An answer that names no product, such as an error object, carries no identity, so
        // discovery is still tried.
        if (string.IsNullOrWhiteSpace(identity.Product))
            return new IdentityOutcome(IdentityKind.NoGate, null, null,
                detail: "the Federation.Identity gate named no product");

        // Product first, then role.
        if (!string.Equals(identity.Product, ExpectedProduct, StringComparison.OrdinalIgnoreCase))
            return new IdentityOutcome(IdentityKind.Rejected, null, InstallInputErrorCodes.MainUrlNotLorsalin,
                $"'{baseUrl}' identifies itself as product '{identity.Product}', not '{ExpectedProduct}'.");

        // Reached only after the product matched, so MAIN_URL_NOT_MAIN always refers to a
        // Lorsalin instance.
        if (!string.Equals(identity.Role, ExpectedRole, StringComparison.OrdinalIgnoreCase))
            return new IdentityOutcome(IdentityKind.Rejected, null, InstallInputErrorCodes.MainUrlNotMain,
                $"'{baseUrl}' is a Lorsalin instance but its role is '{identity.Role}', not '{ExpectedRole}'. " +
                $"A secondary installation must point at the MAIN instance.");

        return new IdentityOutcome(IdentityKind.Identified, identity, null, null);
    }

    private DiscoveryOutcome AskWhoAmI(string baseUrl)
    {
        var result = new DiscoveryOutcome();
        string body;
        try
        {
            using var client = CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl.TrimEnd('/')}{WhoAmIPath}");
            using var response = client.Send(request);
            // Set as soon as Send returns, before the body is read. A failed read still counts as
            // answered, because this flag is never cleared.
            result.Answered = true;
            body = ReadBody(response);
        }
        catch
        {
            // A request failure leaves Answered false, which counts as "did not answer" in Probe.
            return result;
        }

        if (string.IsNullOrWhiteSpace(body)) return result;

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return result;

            // The member names are matched ignoring case. A missing product leaves IsLorsalin
            // false.
            result.IsLorsalin = string.Equals(ReadString(root, "product"), ExpectedProduct, StringComparison.OrdinalIgnoreCase);
            result.ServiceUrl = ReadString(root, "serviceUrl");
        }
        catch
        {
            // Answered, but the body was not readable JSON; Answered stays set.
        }
        return result;
    }

    // --------------------------------------------------------------- plumbing

    private static FederationIdentityResponse ReadIdentity(JsonElement payload) => new()
    {
        Product = ReadString(payload, "Product") ?? string.Empty,
        Role = ReadString(payload, "Role") ?? string.Empty,
        InstanceName = ReadString(payload, "InstanceName") ?? string.Empty,
        InstanceId = ReadString(payload, "InstanceId") ?? string.Empty,
        FrameworkVersion = ReadString(payload, "FrameworkVersion") ?? string.Empty,
        ApiVersion = ReadInt(payload, "ApiVersion"),
        ManagementUiPort = ReadInt(payload, "ManagementUiPort"),
    };

    private static string ReadBody(HttpResponseMessage response)
    {
        using var content = response.Content.ReadAsStream();
        using var reader = new StreamReader(content, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The first member whose name matches ignoring case wins; later duplicates are ignored.
    /// </summary>
    private static bool TryGetMember(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = property.Value;
            return true;
        }
        return false;
    }

    private static string? ReadString(JsonElement element, string name) =>
        TryGetMember(element, name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A missing value, a non-number, or a number outside Int32 all read as 0.
    /// </summary>
    private static int ReadInt(JsonElement element, string name) =>
        TryGetMember(element, name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : 0;

    private static MainProbeResult Accept(IdentityOutcome outcome, string serviceUrl)
    {
        // Only called for an Identified outcome, which is the only kind constructed with an
        // identity.
        var identity = outcome.Identity!;
        return new MainProbeResult
        {
            Ok = true,
            ResolvedServiceUrl = serviceUrl,
            Role = identity.Role,
            InstanceName = identity.InstanceName,
            FrameworkVersion = identity.FrameworkVersion,
            ApiVersion = identity.ApiVersion,
            Identity = identity,
        };
    }

    private static MainProbeResult Fail(string code, string detail) =>
        new() { Ok = false, FailureCode = code, FailureDetail = detail };

    /// <summary>What one gate said, kept apart: no answer / not one of us / one of us.</summary>
    private sealed class IdentityOutcome
    {
        public IdentityOutcome(IdentityKind kind, FederationIdentityResponse? identity, string? code, string? detail)
        {
            Kind = kind;
            Identity = identity;
            Code = code;
            Detail = detail;
        }

        public IdentityKind Kind { get; }
        public FederationIdentityResponse? Identity { get; }
        public string? Code { get; }
        public string? Detail { get; }
    }

    private sealed class DiscoveryOutcome
    {
        /// <summary>
        /// True whenever an HTTP response arrived, even if the body was empty or not JSON.
        /// </summary>
        public bool Answered;
        public bool IsLorsalin;
        public string? ServiceUrl;
    }

    /// <summary>
    /// NoGate means a response without a readable identity; NoAnswer means no HTTP response at all.
    /// Probe relies on this split to choose between MAIN_URL_NOT_LORSALIN and
    /// MAIN_URL_UNREACHABLE.
    /// </summary>
    private enum IdentityKind { Identified, Rejected, NoGate, NoAnswer }
}

/// <summary>
/// Outcome of probing a candidate MAIN URL. <see cref="Identity"/> is populated only when the
/// URL answered the identity gate as a Lorsalin MAIN instance.
/// </summary>
public sealed class MainProbeResult
{
    /// <summary>
    /// When false, only FailureCode and FailureDetail are set. When true, those two stay null.
    /// </summary>
    public bool Ok;

    /// <summary>
    /// The URL the installation must record as the MAIN — the typed-in address when the
    /// instance answers there, otherwise the service URL the discovery answer declares.
    /// </summary>
    public string? ResolvedServiceUrl;

    /// <summary>The answering instance's role.</summary>
    public string? Role;
    public string? InstanceName;
    public string? FrameworkVersion;
    public int ApiVersion;

    /// <summary>
    /// The answering instance's full identification, ManagementUiPort included.
    /// </summary>
    public FederationIdentityResponse? Identity;

    /// <summary>
    /// Either one of the codes set in Probe, or null when Ok is true.
    /// </summary>
    public string? FailureCode;
    public string? FailureDetail;
}
