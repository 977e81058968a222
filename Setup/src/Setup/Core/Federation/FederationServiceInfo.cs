/*
 * A mutable description of one service's naming, address and type, with its strings starting empty
 * and its port at zero.
 */
namespace Setup.Core.Federation;

public sealed class FederationServiceInfo
{
    public string Name { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string ServiceType { get; set; } = string.Empty;
}
