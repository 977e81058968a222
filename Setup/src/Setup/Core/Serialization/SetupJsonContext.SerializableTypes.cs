/*
 * Declares a System.Text.Json serializer context that holds metadata generated at build time for
 * the federation, install, session, store-app and webhook payloads, so serialization through it
 * needs no runtime reflection. A type without a JsonSerializable entry here has no metadata in
 * this context, and serializing it through the context fails.
 */
using System.Text.Json.Serialization;
using Setup.Core.Federation;
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;

namespace Setup.Core.Serialization;

// Closed generic types, arrays and collections each need their own entry. Listing
// FederationServiceInfo does not cover List<FederationServiceInfo>, and listing
// FrameworkReleaseDto does not cover FrameworkEnvelope<FrameworkReleaseDto>. The
// string-to-JsonElement dictionary entry lets any JSON object be read with its values kept
// untyped.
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
[JsonSerializable(typeof(StoreAppInstaller.CrpckManifestDto))]
[JsonSerializable(typeof(StoreAppInstaller.BaseAppsResponse))]
[JsonSerializable(typeof(StoreAppInstaller.InstallGrantDto))]
[JsonSerializable(typeof(StoreAppInstaller.InstallRequestDto))]
[JsonSerializable(typeof(StoreAppInstaller.InstallRequestWithVersionDto))]
[JsonSerializable(typeof(StoreAppInstaller.Envelope<StoreAppInstaller.BaseAppsResponse>))]
[JsonSerializable(typeof(StoreAppInstaller.Envelope<StoreAppInstaller.InstallGrantDto>))]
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
