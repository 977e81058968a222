/*
 * A license record with defaults of one node, 4 cores and 16 RAM per node, Warn on expiry, and
 * DateTime.MaxValue as the end date. Nodes holds per-node entries, which point back through
 * NodeLicense.License.
 */
using System;
using System.Collections.Generic;

namespace Setup.Core.Licences.Client;

public class License
{
    public int Id { get; set; }
    public string LicenseId { get; set; } = string.Empty;
    public string LicenseType { get; set; } = "Standard";
    public string LicenseCategory { get; set; } = "Application";
    public string ExpirationAction { get; set; } = "Warn";
    public int MaxNodes { get; set; } = 1;
    public int MaxCoresPerNode { get; set; } = 4;
    public int MaxRamPerNode { get; set; } = 16;
    public DateTime ValidUntil { get; set; } = DateTime.MaxValue;
    public List<NodeLicense> Nodes { get; set; } = new List<NodeLicense>();
}
