/*
 * Registers the setup program's JSON shapes with System.Text.Json source generation, so that at
 * build time the generator emits serialization metadata for each listed type into the partial
 * SetupJsonContext class. Code that serializes or deserializes through this context can handle
 * only the types registered here, together with the types reachable from their members. The listed
 * types cover framework releases, install manifests, store app installs, sessions, webhooks and
 * federation.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Setup.Core.Serialization;
// Each closed generic type must be listed on its own, so Envelope<BaseAppsResponse> and
// Envelope<InstallGrantDto> appear as two separate entries. Arrays, lists and the
// Dictionary<string, JsonElement> entry let those shapes be serialized or deserialized directly as
// the outermost value. The dictionary form holds JSON objects whose keys and values are not tied
// to a fixed class.
[JsonSerializable(typeof(Setup.Core.Install.FrameworkEnvelope<Setup.Core.Install.FrameworkReleaseDto>))]
[JsonSerializable(typeof(Setup.Core.Install.FrameworkReleaseDto))]
[JsonSerializable(typeof(Setup.Core.Install.FrameworkPackageManifest))]
[JsonSerializable(typeof(Setup.Core.Install.FrameworkManifestPayloadLayout))]
[JsonSerializable(typeof(Setup.Core.Install.FrameworkManifestPayloadEntry))]
[JsonSerializable(typeof(Setup.Core.Install.FrameworkVersionMarker))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifest))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestService))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestService[]))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestNginx))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestIis))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestPorts))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestPaths))]
[JsonSerializable(typeof(Setup.Core.Install.InstallManifestRegistration))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.CrpckManifestDto))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.BaseAppsResponse))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.InstallGrantDto))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.InstallRequestDto))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.InstallRequestWithVersionDto))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.Envelope<Setup.Core.Install.StoreAppInstaller.BaseAppsResponse>))]
[JsonSerializable(typeof(Setup.Core.Install.StoreAppInstaller.Envelope<Setup.Core.Install.StoreAppInstaller.InstallGrantDto>))]
[JsonSerializable(typeof(Setup.Core.Session.SessionData))]
[JsonSerializable(typeof(Setup.Core.Session.SimpleSession.SessionEnvelope))]
[JsonSerializable(typeof(Setup.Core.Webhook.InstanceRegistrationPayload))]
[JsonSerializable(typeof(Setup.Core.Federation.FederationRegisterRequest))]
[JsonSerializable(typeof(Setup.Core.Federation.FederationRegisterResponse))]
[JsonSerializable(typeof(Setup.Core.Federation.FederationServiceInfo))]
[JsonSerializable(typeof(List<Setup.Core.Federation.FederationServiceInfo>))]
[JsonSerializable(typeof(Setup.Core.Federation.FederationIdentityResponse))]
[JsonSerializable(typeof(List<Setup.Core.Webhook.PendingWebhook>))]
[JsonSerializable(typeof(Dictionary<string, JsonElement>))]
internal partial class SetupJsonContext : JsonSerializerContext
{
}
