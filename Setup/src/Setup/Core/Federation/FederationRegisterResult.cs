/*
 * A plain result object: Ok starts false and the nullable text members start null until the
 * registering code sets them.
 */
namespace Setup.Core.Federation;

/// <summary>Outcome of <see cref="FederationRegisterClient.RegisterAsync"/>.</summary>
public sealed class FederationRegisterResult
{
    public bool Ok { get; set; }
    public string? NodeId { get; set; }
    public string? Status { get; set; }
    public string? FailureCode { get; set; }
    public string? FailureDetail { get; set; }
}
