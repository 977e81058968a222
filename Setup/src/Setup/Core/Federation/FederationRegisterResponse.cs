namespace Setup.Core.Federation;

/// <summary>Registered with the JSON context; the client reads the answer member by member.</summary>
public sealed class FederationRegisterResponse
{
}
