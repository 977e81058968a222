/*
 * Supplies System.Text.Json metadata and hand-written write paths for the store catalog types
 * (BaseAppDto, BaseAppsResponse), the checksum manifest types (ChecksumDto, CrpckManifestDto) and
 * the enveloped catalog response. Each public JsonTypeInfo property caches what
 * Options.GetTypeInfo returns for its type. Each Create_ method builds object metadata from a
 * parameterless constructor, a PropInit array of property getters and setters, and a
 * SerializeHandler. The handlers nest by calling one another: the catalog response writes its app
 * list through the list handler, and the manifest writes its checksum through the checksum
 * handler, which writes its file map through the dictionary handler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;
using System;
using System.Buffers;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using Setup.Core.Install;
using Setup.Core.Session;
using Setup.Core.Webhook;
using Setup.Core.Federation;
using static Setup.Core.Install.StoreAppInstaller;

namespace Setup.Core.Serialization
{
    internal partial class SetupJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the three property descriptors for BaseAppDto, which is how the serializer reads
        /// and writes its members when it does not use BaseAppDtoSerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] BaseAppDtoPropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below; every slot from 0 to
            // 2 is assigned before the array is returned.
            JsonPropertyInfo[] array = new JsonPropertyInfo[3];
            // Getter and Setter cast the boxed instance to BaseAppDto, so they only work on that
            // type or a subtype. AttributeProviderFactory looks up the property by name, by string
            // type and with no index parameters, and returns null if the property is renamed or
            // retyped.
            JsonPropertyInfoValues<string> info = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BaseAppDto),
                Converter = null,
                Getter = (object obj) => ((BaseAppDto)obj).Name,
                Setter = delegate (object obj, string? value)
                {
                    ((BaseAppDto)obj).Name = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BaseAppDto).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            };
            // CreatePropertyInfo binds the descriptor to these options, so the array is valid only
            // for the options passed in.
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BaseAppDto),
                Converter = null,
                Getter = (object obj) => ((BaseAppDto)obj).AppKey,
                Setter = delegate (object obj, string? value)
                {
                    ((BaseAppDto)obj).AppKey = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "AppKey",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BaseAppDto).GetProperty("AppKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            };
            // Same shape as Name: a nullable string with no custom converter, no ignore condition
            // and number handling left to the options.
            array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BaseAppDto),
                Converter = null,
                Getter = (object obj) => ((BaseAppDto)obj).LatestVersion,
                Setter = delegate (object obj, string? value)
                {
                    ((BaseAppDto)obj).LatestVersion = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "LatestVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BaseAppDto).GetProperty("LatestVersion", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            };
            array[2] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // The order of entries matches the order BaseAppDtoSerializeHandler writes, Name then
            // AppKey then LatestVersion.
            return array;
        }

        /// <summary>
        /// Writes a BaseAppDto straight to the writer with no per-property lookups. Property names
        /// come from the PropName_ fields rather than the PropertyName strings in
        /// BaseAppDtoPropInit, so a rename must be made in both places.
        /// </summary>
        private void BaseAppDtoSerializeHandler(Utf8JsonWriter writer, BaseAppDto? value)
        {
            // A null instance becomes the JSON literal null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // A null member is written as a null value, not skipped; for example Name "A", AppKey
            // null and LatestVersion "1.0" give three members with the middle one null.
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_AppKey, value.AppKey);
            writer.WriteString(PropName_LatestVersion, value.LatestVersion);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Each read after the first returns the cached instance; the first read asks Options,
        /// which reaches this context's resolver and so Create_BaseAppsResponse.
        /// </summary>
        public JsonTypeInfo<BaseAppsResponse> BaseAppsResponse
        {
            get
            {
                // The cast through object is needed because GetTypeInfo returns the non-generic
                // JsonTypeInfo.
                return _BaseAppsResponse ?? (_BaseAppsResponse = (JsonTypeInfo<BaseAppsResponse>)(object)Options.GetTypeInfo(typeof(BaseAppsResponse)));
            }
        }

        /// <summary>
        /// When TryGetTypeInfoForRuntimeCustomConverter produces type info, that info is kept as is
        /// and none of the object metadata below is built.
        /// </summary>
        private JsonTypeInfo<BaseAppsResponse> Create_BaseAppsResponse(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<BaseAppsResponse>(options, out JsonTypeInfo<BaseAppsResponse> jsonTypeInfo))
            {
                // Deserialization creates an empty BaseAppsResponse and then fills it through the
                // property setters, since no parameterized constructor is registered.
                JsonObjectInfoValues<BaseAppsResponse> objectInfo = new JsonObjectInfoValues<BaseAppsResponse>
                {
                    ObjectCreator = () => new BaseAppsResponse(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => BaseAppsResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(BaseAppsResponse).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = BaseAppsResponseSerializeHandler
                };
                // CreateObjectInfo does not call BaseAppsResponsePropInit at this point; the
                // initializer lambda is stored and captures options so the property array is built
                // for the same options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling to the options-wide setting.
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            // Both branches set OriginatingResolver, so the type info records this context as its
            // source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the descriptors for the app list and the key string carried with the catalog.
        /// </summary>
        private static JsonPropertyInfo[] BaseAppsResponsePropInit(JsonSerializerOptions options)
        {
            // Two slots, filled at index 0 for Apps and index 1 for StorePackagePublicKeyBase64.
            JsonPropertyInfo[] array = new JsonPropertyInfo[2];
            // The list descriptor has no converter of its own, so element handling comes from the
            // BaseAppDto metadata resolved through the options.
            JsonPropertyInfoValues<List<BaseAppDto>?> info = new JsonPropertyInfoValues<List<BaseAppDto>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BaseAppsResponse),
                Converter = null,
                Getter = (object obj) => ((BaseAppsResponse)obj).Apps,
                Setter = delegate (object obj, List<BaseAppDto>? value)
                {
                    ((BaseAppsResponse)obj).Apps = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Apps",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BaseAppsResponse).GetProperty("Apps", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(List<BaseAppDto>), Type.EmptyTypes, null)
            };
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            // StorePackagePublicKeyBase64 is an ordinary nullable string here; the serializer does
            // not decode or check the Base64 text.
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(BaseAppsResponse),
                Converter = null,
                Getter = (object obj) => ((BaseAppsResponse)obj).StorePackagePublicKeyBase64,
                Setter = delegate (object obj, string? value)
                {
                    ((BaseAppsResponse)obj).StorePackagePublicKeyBase64 = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "StorePackagePublicKeyBase64",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(BaseAppsResponse).GetProperty("StorePackagePublicKeyBase64", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), Type.EmptyTypes, null)
            };
            array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            return array;
        }

        /// <summary>
        /// Writes the catalog response as an object with Apps first and StorePackagePublicKeyBase64
        /// second, matching the PropInit order.
        /// </summary>
        private void BaseAppsResponseSerializeHandler(Utf8JsonWriter writer, BaseAppsResponse? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The property name is written separately because the list handler writes only the
            // value that follows it.
            writer.WritePropertyName(PropName_Apps);
            // What a null Apps produces is decided by ListBaseAppDtoSerializeHandler; each element
            // it writes would go through the BaseAppDto layout above.
            ListBaseAppDtoSerializeHandler(writer, value.Apps);
            // A null key is written as JSON null, so the member is present even when empty.
            writer.WriteString(PropName_StorePackagePublicKeyBase64, value.StorePackagePublicKeyBase64);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached on first read in _ChecksumDto, the same way as BaseAppsResponse.
        /// </summary>
        public JsonTypeInfo<ChecksumDto> ChecksumDto
        {
            get
            {
                return _ChecksumDto ?? (_ChecksumDto = (JsonTypeInfo<ChecksumDto>)(object)Options.GetTypeInfo(typeof(ChecksumDto)));
            }
        }

        /// <summary>
        /// Same construction as Create_BaseAppsResponse, with ChecksumDtoPropInit and
        /// ChecksumDtoSerializeHandler.
        /// </summary>
        private JsonTypeInfo<ChecksumDto> Create_ChecksumDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ChecksumDto>(options, out JsonTypeInfo<ChecksumDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<ChecksumDto> objectInfo = new JsonObjectInfoValues<ChecksumDto>
                {
                    ObjectCreator = () => new ChecksumDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => ChecksumDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(ChecksumDto).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = ChecksumDtoSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// ChecksumDto has one member, Files, a string-to-string map.
        /// </summary>
        private static JsonPropertyInfo[] ChecksumDtoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] array = new JsonPropertyInfo[1];
            // The map type Dictionary<string, string> is also the type passed to the reflection
            // lookup, so changing the property to another dictionary type makes that lookup return
            // null.
            JsonPropertyInfoValues<Dictionary<string, string>?> info = new JsonPropertyInfoValues<Dictionary<string, string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ChecksumDto),
                Converter = null,
                Getter = (object obj) => ((ChecksumDto)obj).Files,
                Setter = delegate (object obj, Dictionary<string, string>? value)
                {
                    ((ChecksumDto)obj).Files = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Files",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(ChecksumDto).GetProperty("Files", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(Dictionary<string, string>), Type.EmptyTypes, null)
            };
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            return array;
        }

        /// <summary>
        /// Writes a ChecksumDto as an object whose only member is Files.
        /// </summary>
        private void ChecksumDtoSerializeHandler(Utf8JsonWriter writer, ChecksumDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Same pattern as Apps: the name goes out here and the nested handler writes the
            // value.
            writer.WritePropertyName(PropName_Files);
            // The map's entries and their order come from DictionaryStringStringSerializeHandler.
            DictionaryStringStringSerializeHandler(writer, value.Files);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cached on first read in _CrpckManifestDto.
        /// </summary>
        public JsonTypeInfo<CrpckManifestDto> CrpckManifestDto
        {
            get
            {
                return _CrpckManifestDto ?? (_CrpckManifestDto = (JsonTypeInfo<CrpckManifestDto>)(object)Options.GetTypeInfo(typeof(CrpckManifestDto)));
            }
        }

        /// <summary>
        /// Same construction as the other Create_ methods, using CrpckManifestDtoPropInit and
        /// CrpckManifestDtoSerializeHandler.
        /// </summary>
        private JsonTypeInfo<CrpckManifestDto> Create_CrpckManifestDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<CrpckManifestDto>(options, out JsonTypeInfo<CrpckManifestDto> jsonTypeInfo))
            {
                JsonObjectInfoValues<CrpckManifestDto> objectInfo = new JsonObjectInfoValues<CrpckManifestDto>
                {
                    ObjectCreator = () => new CrpckManifestDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CrpckManifestDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(CrpckManifestDto).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null),
                    SerializeHandler = CrpckManifestDtoSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The single Checksum descriptor nests the ChecksumDto metadata, so reading a manifest
        /// goes through ChecksumDto's setters as well.
        /// </summary>
        private static JsonPropertyInfo[] CrpckManifestDtoPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] array = new JsonPropertyInfo[1];
            // Declared as ChecksumDto?, so a JSON null for Checksum sets the property to null
            // rather than creating an empty ChecksumDto.
            JsonPropertyInfoValues<ChecksumDto?> info = new JsonPropertyInfoValues<ChecksumDto?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CrpckManifestDto),
                Converter = null,
                Getter = (object obj) => ((CrpckManifestDto)obj).Checksum,
                Setter = delegate (object obj, ChecksumDto? value)
                {
                    ((CrpckManifestDto)obj).Checksum = value;
                },
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Checksum",
                JsonPropertyName = null,
                AttributeProviderFactory = () => typeof(CrpckManifestDto).GetProperty("Checksum", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(ChecksumDto), Type.EmptyTypes, null)
            };
            array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
            return array;
        }

        /// <summary>
        /// Writes the manifest by nesting handlers: manifest, then checksum, then dictionary,
        /// giving a Checksum object that holds a Files object.
        /// </summary>
        private void CrpckManifestDtoSerializeHandler(Utf8JsonWriter writer, CrpckManifestDto? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The name is written even when Checksum is null.
            writer.WritePropertyName(PropName_Checksum);
            // A null Checksum reaches ChecksumDtoSerializeHandler, which writes null, so the
            // output keeps the Checksum member with a null value.
            ChecksumDtoSerializeHandler(writer, value.Checksum);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Type info for the catalog response wrapped in Envelope, kept separate from
        /// BaseAppsResponse because the wrapped form is a different closed generic type.
        /// </summary>
        public JsonTypeInfo<Envelope<BaseAppsResponse>> EnvelopeBaseAppsResponse
        {
            get
            {
                // The lookup uses the closed type Envelope<BaseAppsResponse>, so another Envelope
                // argument gets its own cache and metadata.
                return _EnvelopeBaseAppsResponse ?? (_EnvelopeBaseAppsResponse = (JsonTypeInfo<Envelope<BaseAppsResponse>>)(object)Options.GetTypeInfo(typeof(Envelope<BaseAppsResponse>)));
            }
        }
    }
}
