/*
 * Declares a System.Text.Json source-generation context, so serialization metadata for the
 * install, session, webhook and federation payloads is produced at compile time instead of by
 * reflection. Each attribute below adds one type to the generated context. Callers serialize and
 * deserialize through this context's generated type info. A type left off the list has no metadata
 * here, and using this context to serialize it fails at runtime.
 */
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;
using Setup.Core.Federation;
using static Setup.Core.Install.StoreAppInstaller;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Setup.Core.Serialization;

// Each closed generic and collection shape needs its own entry. For example,
// Envelope<BaseAppsResponse> and Envelope<InstallGrantDto> are listed separately, and
// InstallManifestService[] is listed apart from InstallManifestService.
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
partial class SetupJsonContext : JsonSerializerContext { }
