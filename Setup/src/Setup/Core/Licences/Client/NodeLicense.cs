/*
 * Per-node license entry, linked to its parent through License and LicenseId, allowing 4 cores and
 * 16 RAM by default.
 */
namespace Setup.Core.Licences.Client;

public class NodeLicense
{
    public int Id { get; set; }
    public int LicenseId { get; set; }
    public License? License { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public int AllowedCores { get; set; } = 4;
    public int AllowedRam { get; set; } = 16;
}
