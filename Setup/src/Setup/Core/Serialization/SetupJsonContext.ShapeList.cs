/*
 * Registers the setup program's JSON payload types with a System.Text.Json source-generated
 * context. At build time the generator emits serialization metadata for each type named in the
 * attributes. Code can then serialize and deserialize these payloads without runtime reflection.
 * The static using lets nested types of StoreAppInstaller be named here without their outer class.
 */
using System.Text.Json.Serialization;
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;
using Setup.Core.Federation;
using static Setup.Core.Install.StoreAppInstaller;

namespace Setup.Core.Serialization;

// Each closed generic, list and array shape is listed separately. The generator adds a named
// type-info property for every listed type, such as List<FederationServiceInfo> or
// Envelope<InstallGrantDto>. A new payload shape needs its own entry here before it can be passed
// to the serializer with this context.
[JsonSerializable(typeof(FrameworkEnvelope<FrameworkReleaseDto>))]
[JsonSerializable(typeof(FrameworkReleaseDto))]
[JsonSerializable(typeof(FrameworkPackageManifest))]
[JsonSerializable(typeof(FrameworkManifestPayloadLayout))]
[JsonSerializable(typeof(FrameworkManifestPayloadEntry))]
[JsonSerializable(typeof(FrameworkVersionMarker))]
[JsonSerializable(typeof(InstallManifest))]
[JsonSerializable(typeof(InstallManifestService))]
[JsonSerializable(typeof(InstallManifestService[]))]
[JsonSerializable(typeof(InstallManifestNginx))]
[JsonSerializable(typeof(InstallManifestIis))]
[JsonSerializable(typeof(InstallManifestPorts))]
[JsonSerializable(typeof(InstallManifestPaths))]
[JsonSerializable(typeof(InstallManifestRegistration))]
[JsonSerializable(typeof(CrpckManifestDto))]
[JsonSerializable(typeof(BaseAppsResponse))]
[JsonSerializable(typeof(InstallGrantDto))]
[JsonSerializable(typeof(InstallRequestDto))]
[JsonSerializable(typeof(InstallRequestWithVersionDto))]
[JsonSerializable(typeof(Envelope<BaseAppsResponse>))]
[JsonSerializable(typeof(Envelope<InstallGrantDto>))]
[JsonSerializable(typeof(SessionData))]
[JsonSerializable(typeof(SimpleSession.SessionEnvelope))]
[JsonSerializable(typeof(InstanceRegistrationPayload))]
[JsonSerializable(typeof(FederationRegisterRequest))]
[JsonSerializable(typeof(FederationRegisterResponse))]
[JsonSerializable(typeof(FederationServiceInfo))]
[JsonSerializable(typeof(List<FederationServiceInfo>))]
[JsonSerializable(typeof(FederationIdentityResponse))]
[JsonSerializable(typeof(List<PendingWebhook>))]
[JsonSerializable(typeof(Dictionary<string, System.Text.Json.JsonElement>))]
internal partial class SetupJsonContext : JsonSerializerContext;
