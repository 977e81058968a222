using System.Collections.Generic;
using System.Text.Json.Serialization;
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;
using Setup.Core.Federation;

namespace Setup.Core.Serialization;

/// <summary>
/// Source-generated JSON serializer context for Setup.Core AOT compatibility.
/// Replaces reflection-based JsonSerializer.Deserialize/Serialize.
///
/// All types used at runtime via JsonSerializer.Deserialize/Serialize must be
/// registered here with [JsonSerializable(typeof(T))].
/// </summary>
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
internal partial class SetupJsonContext : JsonSerializerContext { }
