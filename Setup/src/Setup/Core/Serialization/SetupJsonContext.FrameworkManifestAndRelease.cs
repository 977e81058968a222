/*
 * Gives System.Text.Json a hand-written write path for FrameworkPackageManifest and type metadata
 * for FrameworkReleaseDto. The manifest handler writes scalar fields itself and passes the nested
 * compatibility, build metadata, checksum and package list values to sibling handlers on the same
 * writer. FrameworkReleaseDto metadata is built once by Create_FrameworkReleaseDto and then cached
 * by the public property. Property names come from shared PropName_ fields.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Setup.Core.Serialization;

internal partial class SetupJsonContext : JsonSerializerContext
{
    private void FrameworkPackageManifestSerializeHandler(Utf8JsonWriter writer, Setup.Core.Install.FrameworkPackageManifest? value)
    {
        // A null manifest becomes a JSON null token, so a containing property still gets a valid
        // value instead of an empty object.
        if (value == null)
        {
            writer.WriteNullValue();

            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_ManifestVersion, value.ManifestVersion);
        writer.WriteString(PropName_PackageType, value.PackageType);
        writer.WriteString(PropName_ReleaseId, value.ReleaseId);
        writer.WriteString(PropName_Category, value.Category);
        writer.WriteString(PropName_Variant, value.Variant);
        writer.WriteString(PropName_Version, value.Version);
        writer.WriteNumber(PropName_Major, value.Major);
        writer.WriteNumber(PropName_Minor, value.Minor);
        writer.WriteNumber(PropName_Revision, value.Revision);
        // For nested values the key is written first, then the sibling handler writes the value
        // token on the same writer.
        writer.WritePropertyName(PropName_Compatibility);
        this.FrameworkManifestCompatibilitySerializeHandler(writer, value.Compatibility);
        writer.WritePropertyName(PropName_BuildMetadata);
        this.FrameworkManifestBuildMetadataSerializeHandler(writer, value.BuildMetadata);
        writer.WritePropertyName(PropName_Checksum);
        this.FrameworkManifestChecksumSerializeHandler(writer, value.Checksum);
        writer.WritePropertyName(PropName_Packages);
        this.ListFrameworkManifestNuGetPackageSerializeHandler(writer, value.Packages);
        // The order of these calls fixes the key order in the output JSON.
        writer.WriteNumber(PropName_SizeBytes, value.SizeBytes);
        writer.WriteString(PropName_Signer, value.Signer);
        writer.WriteString(PropName_ReleaseNotes, value.ReleaseNotes);
        writer.WriteString(PropName_Signature, value.Signature);
        writer.WriteEndObject();
    }

    public JsonTypeInfo<Install.FrameworkReleaseDto> FrameworkReleaseDto
    {
        // The first access resolves through Options and stores the result, so later accesses reuse
        // the stored info.
        get => _FrameworkReleaseDto ??= (JsonTypeInfo<Install.FrameworkReleaseDto>)Options.GetTypeInfo(typeof(Install.FrameworkReleaseDto));
    }

    private JsonTypeInfo<Install.FrameworkReleaseDto> Create_FrameworkReleaseDto(JsonSerializerOptions options)
    {
        // When the options supply a custom converter for this type, that converter's info is used
        // and the object metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<Install.FrameworkReleaseDto>(options, out JsonTypeInfo<Install.FrameworkReleaseDto> jsonTypeInfo))
        {
            // Instances come from the parameterless constructor and property metadata from
            // FrameworkReleaseDtoPropInit. SerializeHandler is null, so writing goes through that
            // property metadata.
            JsonObjectInfoValues<Install.FrameworkReleaseDto> objectInfo = new JsonObjectInfoValues<Install.FrameworkReleaseDto>
            {
                ObjectCreator = static () => new Setup.Core.Install.FrameworkReleaseDto(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => FrameworkReleaseDtoPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Install.FrameworkReleaseDto).GetConstructor(
    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
    binder: null,
    System.Array.Empty<Type>(),
    modifiers: null),
                SerializeHandler = null
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<Install.FrameworkReleaseDto>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // This runs on both paths, so either kind of info is tied to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
