#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used.
#pragma warning disable CS8601 // Possible null reference assignment.

using Setup.Core.Federation;
using Setup.Core.Install;
using static Setup.Core.Install.StoreAppInstaller;
using Setup.Core.Session;
using static Setup.Core.Session.SimpleSession;
using Setup.Core.Webhook;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Setup.Core.Serialization
{
    internal partial class SetupJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] SessionDataPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SessionData),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SessionData)obj).AccessToken,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SessionData)obj).AccessToken = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "AccessToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SessionData).GetProperty("AccessToken", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SessionData),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SessionData)obj).UserName,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SessionData)obj).UserName = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "UserName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SessionData).GetProperty("UserName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SessionData),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SessionData)obj).CreatedAt,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SessionData)obj).CreatedAt = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "CreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SessionData).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info2);

            return properties;
        }

        private void SessionDataSerializeHandler(Utf8JsonWriter writer, global::Setup.Core.Session.SessionData? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_AccessToken, value.AccessToken);
            writer.WriteString(PropName_UserName, value.UserName);
            writer.WriteString(PropName_CreatedAt, value.CreatedAt);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Setup.Core.Session.SimpleSession.SessionEnvelope> SessionEnvelope => _SessionEnvelope ??= (JsonTypeInfo<global::Setup.Core.Session.SimpleSession.SessionEnvelope>)Options.GetTypeInfo(typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope));
        private JsonTypeInfo<global::Setup.Core.Session.SimpleSession.SessionEnvelope> Create_SessionEnvelope(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Session.SimpleSession.SessionEnvelope>(options, out JsonTypeInfo<global::Setup.Core.Session.SimpleSession.SessionEnvelope>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Setup.Core.Session.SimpleSession.SessionEnvelope>
                {
                    ObjectCreator = static () => new global::Setup.Core.Session.SimpleSession.SessionEnvelope(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => SessionEnvelopePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = SessionEnvelopeSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Session.SimpleSession.SessionEnvelope>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] SessionEnvelopePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).V,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).V = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "V",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope).GetProperty("V", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).Payload,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).Payload = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Payload",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope).GetProperty("Payload", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).Nonce,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).Nonce = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Nonce",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope).GetProperty("Nonce", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope),
                Converter = null,
                Getter = static obj => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).Tag,
                Setter = static (obj, value) => ((global::Setup.Core.Session.SimpleSession.SessionEnvelope)obj).Tag = value!,
                IgnoreCondition = default(JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Tag",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Setup.Core.Session.SimpleSession.SessionEnvelope).GetProperty("Tag", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            return properties;
        }

        private void SessionEnvelopeSerializeHandler(Utf8JsonWriter writer, global::Setup.Core.Session.SimpleSession.SessionEnvelope? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_V, value.V);
            writer.WriteString(PropName_Payload, value.Payload);
            writer.WriteString(PropName_Nonce, value.Nonce);
            writer.WriteString(PropName_Tag, value.Tag);
            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Setup.Core.Webhook.InstanceRegistrationPayload> InstanceRegistrationPayload => _InstanceRegistrationPayload ??= (JsonTypeInfo<global::Setup.Core.Webhook.InstanceRegistrationPayload>)Options.GetTypeInfo(typeof(global::Setup.Core.Webhook.InstanceRegistrationPayload));
        private JsonTypeInfo<global::Setup.Core.Webhook.InstanceRegistrationPayload> Create_InstanceRegistrationPayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Webhook.InstanceRegistrationPayload>(options, out JsonTypeInfo<global::Setup.Core.Webhook.InstanceRegistrationPayload>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Setup.Core.Webhook.InstanceRegistrationPayload>
                {
                    ObjectCreator = static () => new global::Setup.Core.Webhook.InstanceRegistrationPayload(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => InstanceRegistrationPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Setup.Core.Webhook.InstanceRegistrationPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = InstanceRegistrationPayloadSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Webhook.InstanceRegistrationPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8601
