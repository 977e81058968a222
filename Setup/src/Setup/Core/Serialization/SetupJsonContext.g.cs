using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Setup.Core.Federation;
using Setup.Core.Install;
using static Setup.Core.Install.StoreAppInstaller;
using Setup.Core.Session;
using static Setup.Core.Session.SimpleSession;
using Setup.Core.Webhook;

namespace Setup.Core.Serialization
{
    internal partial class SetupJsonContext : JsonSerializerContext
    {
        private JsonTypeInfo<global::Setup.Core.Federation.FederationServiceInfo> Create_FederationServiceInfo(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Federation.FederationServiceInfo>(options, out JsonTypeInfo<global::Setup.Core.Federation.FederationServiceInfo> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Setup.Core.Federation.FederationServiceInfo> objectInfo = new()
                {
                    ObjectCreator = () => new global::Setup.Core.Federation.FederationServiceInfo(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FederationServiceInfoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = FederationServiceInfoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Federation.FederationServiceInfo>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] FederationServiceInfoPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationServiceInfo),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Name,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationServiceInfo),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Title,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Title = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Title",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetProperty("Title", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationServiceInfo),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Port,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Port = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Port",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetProperty("Port", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(int), Array.Empty<Type>(), modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationServiceInfo),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Url,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Url = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Url",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetProperty("Url", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationServiceInfo),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Path,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationServiceInfo)obj).Path = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Path",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetProperty("Path", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Federation.FederationServiceInfo),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Federation.FederationServiceInfo)obj).ServiceType,
                Setter = static (obj, value) => ((global::Setup.Core.Federation.FederationServiceInfo)obj).ServiceType = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ServiceType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Federation.FederationServiceInfo).GetProperty("ServiceType", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            return properties;
        }

        private void FederationServiceInfoSerializeHandler(Utf8JsonWriter writer, global::Setup.Core.Federation.FederationServiceInfo? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_Name, value.Name);
            writer.WriteString(PropName_Title, value.Title);
            writer.WriteNumber(PropName_Port, value.Port);
            writer.WriteString(PropName_Url, value.Url);
            writer.WriteString(PropName_Path, value.Path);
            writer.WriteString(PropName_ServiceType, value.ServiceType);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>> FrameworkEnvelopeFrameworkReleaseDto => _FrameworkEnvelopeFrameworkReleaseDto ??= (JsonTypeInfo<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>>)Options.GetTypeInfo(typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>));

        private JsonTypeInfo<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>> Create_FrameworkEnvelopeFrameworkReleaseDto(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>>(options, out JsonTypeInfo<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>> objectInfo = new()
                {
                    ObjectCreator = () => new global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FrameworkEnvelopeFrameworkReleaseDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = FrameworkEnvelopeFrameworkReleaseDtoSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] FrameworkEnvelopeFrameworkReleaseDtoPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>)obj).Success,
                Setter = static (obj, value) => ((global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>)obj).Success = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Success",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>).GetProperty("Success", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(bool), Array.Empty<Type>(), modifiers: null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::Setup.Core.Install.FrameworkReleaseDto?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>)obj).Data,
                Setter = static (obj, value) => ((global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>)obj).Data = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>).GetProperty("Data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(global::Setup.Core.Install.FrameworkReleaseDto), Array.Empty<Type>(), modifiers: null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::Setup.Core.Install.FrameworkReleaseDto?>(options, info1);

            var info2 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>)obj).Message,
                Setter = static (obj, value) => ((global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>)obj).Message = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>).GetProperty("Message", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, typeof(string), Array.Empty<Type>(), modifiers: null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            return properties;
        }

        private void FrameworkEnvelopeFrameworkReleaseDtoSerializeHandler(Utf8JsonWriter writer, global::Setup.Core.Install.FrameworkEnvelope<global::Setup.Core.Install.FrameworkReleaseDto>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_Success, value.Success);
            writer.WritePropertyName(PropName_Data);
            JsonSerializer.Serialize(writer, value.Data, FrameworkReleaseDto);
            writer.WriteString(PropName_Message, value.Message);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestBuildMetadata> FrameworkManifestBuildMetadata => _FrameworkManifestBuildMetadata ??= (JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestBuildMetadata>)Options.GetTypeInfo(typeof(global::Setup.Core.Install.FrameworkManifestBuildMetadata));

        private JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestBuildMetadata> Create_FrameworkManifestBuildMetadata(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Install.FrameworkManifestBuildMetadata>(options, out JsonTypeInfo<global::Setup.Core.Install.FrameworkManifestBuildMetadata> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Setup.Core.Install.FrameworkManifestBuildMetadata> objectInfo = new()
                {
                    ObjectCreator = () => new global::Setup.Core.Install.FrameworkManifestBuildMetadata(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FrameworkManifestBuildMetadataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Setup.Core.Install.FrameworkManifestBuildMetadata).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, binder: null, Array.Empty<Type>(), modifiers: null),
                    SerializeHandler = FrameworkManifestBuildMetadataSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Install.FrameworkManifestBuildMetadata>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
