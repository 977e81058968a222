/*
 * Shares two option sets that both resolve types through SetupJsonContext.Default: Indented for
 * writing, and Read for lenient parsing that ignores name case, trailing commas and comments.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Setup.Core.Serialization;

internal static class SetupJsonOptions
{
    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true,
        TypeInfoResolver = SetupJsonContext.Default,
    };

    public static readonly JsonSerializerOptions Read = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        TypeInfoResolver = SetupJsonContext.Default,
    };
}
