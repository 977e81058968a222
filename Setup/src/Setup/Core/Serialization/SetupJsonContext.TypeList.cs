/*
 * Declares a System.Text.Json source-generated serializer context for the setup code's JSON types:
 * each JsonSerializable attribute asks the generator to emit serialization metadata for that type
 * into the other part of this partial class. Callers can then pass this context's type info to
 * JsonSerializer instead of relying on runtime reflection.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Setup.Core.Federation;
using Setup.Core.Install;
using static Setup.Core.Install.StoreAppInstaller;
using Setup.Core.Session;
using Setup.Core.Webhook;

namespace Setup.Core.Serialization
{
    // A type missing from this list has no metadata in the context. Each closed generic, such as
    // Envelope<InstallGrantDto> or List<FederationServiceInfo>, needs its own entry, apart from
    // its element type. Dictionary<string, JsonElement> allows JSON objects with arbitrary keys
    // and values to be read or written.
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
    [JsonSerializable(typeof(Session.SimpleSession.SessionEnvelope))]
    [JsonSerializable(typeof(InstanceRegistrationPayload))]
    [JsonSerializable(typeof(FederationRegisterRequest))]
    [JsonSerializable(typeof(FederationRegisterResponse))]
    [JsonSerializable(typeof(FederationServiceInfo))]
    [JsonSerializable(typeof(List<FederationServiceInfo>))]
    [JsonSerializable(typeof(FederationIdentityResponse))]
    [JsonSerializable(typeof(List<PendingWebhook>))]
    [JsonSerializable(typeof(Dictionary<string, JsonElement>))]
    internal partial class SetupJsonContext : JsonSerializerContext;
}
