/*
 * Resolves System.Text.Json metadata for the setup's DTOs through a JsonSerializerContext that is
 * also its own IJsonTypeInfoResolver. Callers ask the context or its Options for a type, and the
 * options' resolver lands in the explicit interface method. That method dispatches on the exact
 * type to a Create_* builder, or else builds the metadata by reflection. The property-init helpers
 * build JsonPropertyInfo arrays from accessor lambdas. The serialize handlers write null, an
 * object or an array straight to a Utf8JsonWriter, using shared pre-encoded property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Setup.Core.Federation;
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;
using static Setup.Core.Install.StoreAppInstaller;
using static Setup.Core.Session.SimpleSession;

namespace Setup.Core.Serialization;

/// <summary>
/// The context's core, written by hand in the generator's style (the generator is off for this
/// project): the types with a <c>Create_*</c> method get its metadata and fast-path handlers;
/// every other type is resolved by reflection.
/// </summary>
internal partial class SetupJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// A shared instance over fresh default options; passing options to the base constructor binds
    /// those options to this context as their TypeInfoResolver, so they can no longer be given to
    /// another resolver.
    /// </summary>
    public static SetupJsonContext Default { get; } = new(new JsonSerializerOptions());

    /// <summary>
    /// With null options the base creates the options lazily on first access to Options, with this
    /// context already set as their resolver.
    /// </summary>
    public SetupJsonContext() : base(null) { }

    /// <summary>
    /// The given options must still be mutable; the base attaches this context to them as their
    /// type-info resolver.
    /// </summary>
    public SetupJsonContext(JsonSerializerOptions options) : base(options) { }

    /// <summary>The defaults the handlers were written for; options that differ skip the fast path.</summary>
    protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = new();

    /// <summary>
    /// Goes through Options rather than calling the interface method directly, so results come from
    /// and land in the options' cache; a type that cannot be resolved gives null, not an exception.
    /// </summary>
    public override JsonTypeInfo? GetTypeInfo(Type type)
    {
        Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
        return typeInfo;
    }

    /// <summary>
    /// Only exact type equality matches: a subclass or a different generic instantiation of a
    /// listed type falls through to the reflection path at the end, and at most one branch can
    /// match.
    /// </summary>
    JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        if (type == typeof(BaseAppsResponse)) return Create_BaseAppsResponse(options);
        if (type == typeof(ChecksumDto)) return Create_ChecksumDto(options);
        if (type == typeof(CrpckManifestDto)) return Create_CrpckManifestDto(options);
        if (type == typeof(FederationServiceInfo)) return Create_FederationServiceInfo(options);
        if (type == typeof(FrameworkEnvelope<FrameworkReleaseDto>)) return Create_FrameworkEnvelopeFrameworkReleaseDto(options);
        if (type == typeof(FrameworkManifestBuildMetadata)) return Create_FrameworkManifestBuildMetadata(options);
        if (type == typeof(FrameworkPackageManifest)) return Create_FrameworkPackageManifest(options);
        if (type == typeof(FrameworkReleaseDto)) return Create_FrameworkReleaseDto(options);
        if (type == typeof(InstallRequestDto)) return Create_InstallRequestDto(options);
        if (type == typeof(InstallRequestWithVersionDto)) return Create_InstallRequestWithVersionDto(options);
        if (type == typeof(InstanceRegistrationPayload)) return Create_InstanceRegistrationPayload(options);
        if (type == typeof(SessionData)) return Create_SessionData(options);
        if (type == typeof(SessionEnvelope)) return Create_SessionEnvelope(options);
        // Every type not listed above, such as Envelope<BaseAppsResponse> or
        // FederationRegisterRequest, is built by reflection with the same options; a new
        // DefaultJsonTypeInfoResolver is created on each call, and the options cache the result
        // per type.
        return new DefaultJsonTypeInfoResolver().GetTypeInfo(type, options);
    }

    /// <summary>A converter registered on the options for <typeparamref name="T"/> wins over the metadata.</summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<T>(JsonSerializerOptions options, out JsonTypeInfo<T> jsonTypeInfo)
    {
        // Scans the registered converters in order and takes the first that claims T, so an
        // earlier converter shadows a later one; null entries fail the != true test and are
        // skipped.
        foreach (var converter in options.Converters)
        {
            if (converter?.CanConvert(typeof(T)) != true) continue;
            // A factory is asked for its concrete converter for T with these options; a plain
            // converter is used as it is.
            var expanded = converter is JsonConverterFactory factory ? factory.CreateConverter(typeof(T), options)! : converter;
            // The result is a value-style type info driven only by that converter, so no property
            // metadata is built or consulted for T.
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<T>(options, expanded);
            return true;
        }

        // No converter claims T: the out value is null and false tells the caller to keep its own
        // metadata.
        jsonTypeInfo = null!;
        return false;
    }

    /// <summary>
    /// Not among the exact matches above, so this comes from the reflection fallback; Options
    /// caches it after the first access, and the cast holds because metadata for a type is always
    /// built with that type as its generic argument.
    /// </summary>
    public JsonTypeInfo<FederationRegisterRequest> FederationRegisterRequest =>
        (JsonTypeInfo<FederationRegisterRequest>)Options.GetTypeInfo(typeof(FederationRegisterRequest));

    /// <summary>
    /// One nullable slot per type, all null when the context is constructed.
    /// </summary>
    private JsonTypeInfo<BaseAppsResponse>? _BaseAppsResponse;
    private JsonTypeInfo<ChecksumDto>? _ChecksumDto;
    private JsonTypeInfo<CrpckManifestDto>? _CrpckManifestDto;
    private JsonTypeInfo<Envelope<BaseAppsResponse>>? _EnvelopeBaseAppsResponse;
    private JsonTypeInfo<FrameworkEnvelope<FrameworkReleaseDto>>? _FrameworkEnvelopeFrameworkReleaseDto;
    private JsonTypeInfo<FrameworkManifestBuildMetadata>? _FrameworkManifestBuildMetadata;
    private JsonTypeInfo<FrameworkReleaseDto>? _FrameworkReleaseDto;
    private JsonTypeInfo<InstallRequestDto>? _InstallRequestDto;
    private JsonTypeInfo<InstallRequestWithVersionDto>? _InstallRequestWithVersionDto;
    private JsonTypeInfo<SessionData>? _SessionData;
    private JsonTypeInfo<SessionEnvelope>? _SessionEnvelope;
    private JsonTypeInfo<InstanceRegistrationPayload>? _InstanceRegistrationPayload;

    /// <summary>
    /// Builds seventeen entries in the order listed, which is the order they serialize in; each
    /// name is both the CLR property name and the JSON name unless the options' naming policy
    /// renames it, and reads and writes go through the lambdas, not through reflection.
    /// </summary>
    private static JsonPropertyInfo[] FrameworkPackageManifestPropInit(JsonSerializerOptions options)
    {
        // Local shorthand that fixes the owner type to FrameworkPackageManifest, so each row gives
        // only a name and two lambdas while T is inferred from the getter.
        JsonPropertyInfo P<T>(string name, Func<FrameworkPackageManifest, T> get, Action<FrameworkPackageManifest, T> set) => Property(options, name, get, set);

        return
        [
            P("ManifestVersion", m => m.ManifestVersion, (m, v) => m.ManifestVersion = v),
            P("PackageType", m => m.PackageType, (m, v) => m.PackageType = v),
            P("ReleaseId", m => m.ReleaseId, (m, v) => m.ReleaseId = v),
            P("Category", m => m.Category, (m, v) => m.Category = v),
            P("Variant", m => m.Variant, (m, v) => m.Variant = v),
            P("Version", m => m.Version, (m, v) => m.Version = v),
            P("Major", m => m.Major, (m, v) => m.Major = v),
            P("Minor", m => m.Minor, (m, v) => m.Minor = v),
            P("Revision", m => m.Revision, (m, v) => m.Revision = v),
            P("Compatibility", m => m.Compatibility, (m, v) => m.Compatibility = v),
            P("BuildMetadata", m => m.BuildMetadata, (m, v) => m.BuildMetadata = v),
            P("Checksum", m => m.Checksum, (m, v) => m.Checksum = v),
            P("Packages", m => m.Packages, (m, v) => m.Packages = v),
            P("SizeBytes", m => m.SizeBytes, (m, v) => m.SizeBytes = v),
            P("Signer", m => m.Signer, (m, v) => m.Signer = v),
            P("ReleaseNotes", m => m.ReleaseNotes, (m, v) => m.ReleaseNotes = v),
            P("Signature", m => m.Signature, (m, v) => m.Signature = v),
        ];
    }

    /// <summary>
    /// Five entries in serialization order, built in the same way as the manifest list but over
    /// FrameworkReleaseDto.
    /// </summary>
    private static JsonPropertyInfo[] FrameworkReleaseDtoPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo P<T>(string name, Func<FrameworkReleaseDto, T> get, Action<FrameworkReleaseDto, T> set) => Property(options, name, get, set);

        return
        [
            P("Version", d => d.Version, (d, v) => d.Version = v),
            P("Category", d => d.Category, (d, v) => d.Category = v),
            P("DownloadUrl", d => d.DownloadUrl, (d, v) => d.DownloadUrl = v),
            P("Sha256", d => d.Sha256, (d, v) => d.Sha256 = v),
            P("SizeBytes", d => d.SizeBytes, (d, v) => d.SizeBytes = v),
        ];
    }

    /// <summary>One public read-write property of <typeparamref name="TOwner"/>, read and written through its accessors.</summary>
    private static JsonPropertyInfo Property<TOwner, T>(JsonSerializerOptions options, string name, Func<TOwner, T> get, Action<TOwner, T> set) =>
        JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<T>
        {
            IsProperty = true,
            IsPublic = true,
            DeclaringType = typeof(TOwner),
            PropertyName = name,
            Getter = o => get((TOwner)o),
            Setter = (o, v) => set((TOwner)o, v!),
        });

    // Neither type declares members yet, so their metadata and handlers carry none.
    private static JsonPropertyInfo[] FrameworkManifestBuildMetadataPropInit(JsonSerializerOptions options) => [];

    /// <summary>
    /// An empty array gives metadata with no properties: the payload serializes as {} and, with
    /// default options, any members found in incoming JSON are skipped on read.
    /// </summary>
    private static JsonPropertyInfo[] InstanceRegistrationPayloadPropInit(JsonSerializerOptions options) => [];

    /// <summary>
    /// These four handlers all delegate to WriteMemberless, so a non-null value always becomes {}
    /// whatever the instance holds.
    /// </summary>
    private void FrameworkManifestBuildMetadataSerializeHandler(Utf8JsonWriter writer, FrameworkManifestBuildMetadata? value) => WriteMemberless(writer, value);

    private void FrameworkManifestCompatibilitySerializeHandler(Utf8JsonWriter writer, FrameworkManifestCompatibility? value) => WriteMemberless(writer, value);

    private void FrameworkManifestChecksumSerializeHandler(Utf8JsonWriter writer, FrameworkManifestChecksum? value) => WriteMemberless(writer, value);

    private void InstanceRegistrationPayloadSerializeHandler(Utf8JsonWriter writer, InstanceRegistrationPayload? value) => WriteMemberless(writer, value);

    /// <summary>A type without members: null, or an empty object.</summary>
    private static void WriteMemberless(Utf8JsonWriter writer, object? value)
    {
        // A null reference writes the JSON literal null; any other value writes {} and its type is
        // never inspected.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteEndObject();
    }

    /// <summary>The package rows have no handler of their own: each goes through its resolved metadata.</summary>
    private void ListFrameworkManifestNuGetPackageSerializeHandler(Utf8JsonWriter writer, List<FrameworkManifestNuGetPackage>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // The row metadata is looked up once, before the loop, and shared by every row; an empty
        // list writes [].
        var rowInfo = Options.GetTypeInfo(typeof(FrameworkManifestNuGetPackage));
        foreach (var row in value)
        {
            // Each row is written through that metadata, so whatever the resolver produced for
            // FrameworkManifestNuGetPackage, reflection-based or converter-based, decides its
            // shape.
            JsonSerializer.Serialize(writer, row, rowInfo);
        }
        writer.WriteEndArray();
    }

    private void ListBaseAppDtoSerializeHandler(Utf8JsonWriter writer, List<BaseAppDto>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var app in value)
        {
            // Rows go straight to BaseAppDtoSerializeHandler with no per-row metadata lookup; an
            // empty list writes [].
            BaseAppDtoSerializeHandler(writer, app);
        }
        writer.WriteEndArray();
    }

    private void DictionaryStringStringSerializeHandler(Utf8JsonWriter writer, Dictionary<string, string>? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        foreach (var entry in value)
        {
            // Keys are written exactly as stored, with no key naming policy applied, and each
            // entry becomes one string property of the object.
            writer.WriteString(entry.Key, entry.Value);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Names are encoded once per class and shared by every instance, so handlers write them
    /// without escaping them again. Each matches its CLR property name, which fits only the default
    /// options in GeneratedSerializerOptions; options that differ skip the fast path.
    /// </summary>
    private static readonly JsonEncodedText PropName_AccessToken = JsonEncodedText.Encode("AccessToken");
    private static readonly JsonEncodedText PropName_UserName = JsonEncodedText.Encode("UserName");
    private static readonly JsonEncodedText PropName_CreatedAt = JsonEncodedText.Encode("CreatedAt");
    private static readonly JsonEncodedText PropName_V = JsonEncodedText.Encode("V");
    private static readonly JsonEncodedText PropName_Payload = JsonEncodedText.Encode("Payload");
    private static readonly JsonEncodedText PropName_Nonce = JsonEncodedText.Encode("Nonce");
    private static readonly JsonEncodedText PropName_Tag = JsonEncodedText.Encode("Tag");
    private static readonly JsonEncodedText PropName_ManifestVersion = JsonEncodedText.Encode("ManifestVersion");
    private static readonly JsonEncodedText PropName_PackageType = JsonEncodedText.Encode("PackageType");
    private static readonly JsonEncodedText PropName_ReleaseId = JsonEncodedText.Encode("ReleaseId");
    private static readonly JsonEncodedText PropName_Category = JsonEncodedText.Encode("Category");
    private static readonly JsonEncodedText PropName_Variant = JsonEncodedText.Encode("Variant");
    private static readonly JsonEncodedText PropName_Version = JsonEncodedText.Encode("Version");
    private static readonly JsonEncodedText PropName_Major = JsonEncodedText.Encode("Major");
    private static readonly JsonEncodedText PropName_Minor = JsonEncodedText.Encode("Minor");
    private static readonly JsonEncodedText PropName_Revision = JsonEncodedText.Encode("Revision");
    private static readonly JsonEncodedText PropName_Compatibility = JsonEncodedText.Encode("Compatibility");
    private static readonly JsonEncodedText PropName_BuildMetadata = JsonEncodedText.Encode("BuildMetadata");
    private static readonly JsonEncodedText PropName_Checksum = JsonEncodedText.Encode("Checksum");
    private static readonly JsonEncodedText PropName_Packages = JsonEncodedText.Encode("Packages");
    private static readonly JsonEncodedText PropName_SizeBytes = JsonEncodedText.Encode("SizeBytes");
    private static readonly JsonEncodedText PropName_Signer = JsonEncodedText.Encode("Signer");
    private static readonly JsonEncodedText PropName_ReleaseNotes = JsonEncodedText.Encode("ReleaseNotes");
    private static readonly JsonEncodedText PropName_Signature = JsonEncodedText.Encode("Signature");
    private static readonly JsonEncodedText PropName_Name = JsonEncodedText.Encode("Name");
    private static readonly JsonEncodedText PropName_AppKey = JsonEncodedText.Encode("AppKey");
    private static readonly JsonEncodedText PropName_LatestVersion = JsonEncodedText.Encode("LatestVersion");
    private static readonly JsonEncodedText PropName_Apps = JsonEncodedText.Encode("Apps");
    private static readonly JsonEncodedText PropName_StorePackagePublicKeyBase64 = JsonEncodedText.Encode("StorePackagePublicKeyBase64");
    private static readonly JsonEncodedText PropName_Files = JsonEncodedText.Encode("Files");
    private static readonly JsonEncodedText PropName_DownloadUrl = JsonEncodedText.Encode("DownloadUrl");
    private static readonly JsonEncodedText PropName_ManifestSha256 = JsonEncodedText.Encode("ManifestSha256");
    private static readonly JsonEncodedText PropName_LicenseJwt = JsonEncodedText.Encode("LicenseJwt");
    private static readonly JsonEncodedText PropName_InstanceId = JsonEncodedText.Encode("InstanceId");
    private static readonly JsonEncodedText PropName_AppId = JsonEncodedText.Encode("AppId");
    private static readonly JsonEncodedText PropName_Title = JsonEncodedText.Encode("Title");
    private static readonly JsonEncodedText PropName_Port = JsonEncodedText.Encode("Port");
    private static readonly JsonEncodedText PropName_Url = JsonEncodedText.Encode("Url");
    private static readonly JsonEncodedText PropName_Path = JsonEncodedText.Encode("Path");
    private static readonly JsonEncodedText PropName_ServiceType = JsonEncodedText.Encode("ServiceType");
    private static readonly JsonEncodedText PropName_Success = JsonEncodedText.Encode("Success");
    private static readonly JsonEncodedText PropName_Data = JsonEncodedText.Encode("Data");
    private static readonly JsonEncodedText PropName_Message = JsonEncodedText.Encode("Message");
}
