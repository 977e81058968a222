namespace Setup.Core.Federation;

/// <summary>Body of MAIN's <c>Federation.Register</c> call.</summary>
public sealed class FederationRegisterRequest
{
    public string NodeFingerprint { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
}
