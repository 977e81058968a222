/*
 * A settable data object carrying a license key, machine id, product id and version.
 */
namespace Setup.Core.Models;

public sealed class ActivationRequest
{
    public string LicenseKey { get; set; } = string.Empty;

    public string MachineId { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;
}
