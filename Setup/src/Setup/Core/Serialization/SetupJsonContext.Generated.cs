/*
 * Declares a System.Text.Json serializer context that the JSON source generator completes at build
 * time, emitting serialization metadata for the install, session, webhook and federation payload
 * types listed below. Callers pass this context, or its generated type-info properties, to
 * JsonSerializer instead of relying on runtime reflection.
 */
using System.Text.Json.Serialization;
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;
using Setup.Core.Federation;
using static Setup.Core.Install.StoreAppInstaller;

namespace Setup.Core.Serialization;

// Each top-level type read or written through this context needs its own entry, including closed
// generics and collections such as Envelope<InstallGrantDto> or List<FederationServiceInfo>.
// Without an entry, the context has no metadata for that type, so serializer calls for it fail.
// Types reached only as properties of listed types get metadata generated too.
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
// Session
[JsonSerializable(typeof(SessionData))]
[JsonSerializable(typeof(Setup.Core.Session.SimpleSession.SessionEnvelope))]
// Webhook
[JsonSerializable(typeof(InstanceRegistrationPayload))]
// Federation
[JsonSerializable(typeof(FederationRegisterRequest))]
[JsonSerializable(typeof(FederationRegisterResponse))]
[JsonSerializable(typeof(FederationServiceInfo))]
[JsonSerializable(typeof(List<FederationServiceInfo>))]
[JsonSerializable(typeof(FederationIdentityResponse))]
[JsonSerializable(typeof(List<PendingWebhook>))]
[JsonSerializable(typeof(Dictionary<string, System.Text.Json.JsonElement>))]
internal partial class SetupJsonContext : JsonSerializerContext;
