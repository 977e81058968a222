#pragma warning disable

namespace Setup.Core.Serialization
{
    internal partial class SetupJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Setup.Core.Install.FrameworkPackageManifest> Create_FrameworkPackageManifest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Setup.Core.Install.FrameworkPackageManifest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Setup.Core.Install.FrameworkPackageManifest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Setup.Core.Install.FrameworkPackageManifest>
                {
                    ObjectCreator = () => new global::Setup.Core.Install.FrameworkPackageManifest(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FrameworkPackageManifestPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Setup.Core.Install.FrameworkPackageManifest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = FrameworkPackageManifestSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Setup.Core.Install.FrameworkPackageManifest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
