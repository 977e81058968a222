/*
 * Holds an activation token, a manifest URL and support contact details; Support starts as an
 * empty object rather than null.
 */
namespace Setup.Core.Models;

public sealed class ActivationResponse
{
    public string ActivationJwt { get; set; } = string.Empty;

    public string ManifestUrl { get; set; } = string.Empty;

    public SupportInfo Support { get; set; } = new();
}

public sealed class SupportInfo
{
    public string Email { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
}
