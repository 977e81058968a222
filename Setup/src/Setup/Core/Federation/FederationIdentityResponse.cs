/*
 * Carries a MAIN instance's description of itself as settable properties. Its strings start empty
 * rather than null, and its numbers start at zero until they are set.
 */
namespace Setup.Core.Federation;

/// <summary>What a MAIN instance's <c>Federation.Identity</c> gate says about itself.</summary>
public sealed class FederationIdentityResponse
{
    public string Product { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string InstanceName { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string FrameworkVersion { get; set; } = string.Empty;
    public int ApiVersion { get; set; }
    public int ManagementUiPort { get; set; }
}
