using System.Text.Json.Serialization;

namespace Setup.Core.Install;

/// <summary>
/// <c>Version/framework.version</c>. The installer reads <c>"version"</c> back case-sensitively,
/// so the JSON names are fixed here.
/// </summary>
public sealed class FrameworkVersionMarker
{
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("installedAt")] public DateTimeOffset InstalledAt { get; set; }
    [JsonPropertyName("categories")] public string[] Categories { get; set; } = [];
    [JsonPropertyName("previousVersion")] public string? PreviousVersion { get; set; }
    [JsonPropertyName("instanceName")] public string InstanceName { get; set; } = string.Empty;
}
