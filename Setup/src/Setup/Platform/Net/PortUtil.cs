using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Setup.Platform.Net;

/// <summary>
/// TCP port probes used by the input resolver and the deployer.
/// </summary>
public static class PortUtil
{
    /// <summary>True when no active TCP listener on this machine holds <paramref name="port"/>.</summary>
    public static bool IsPortAvailable(int port)
    {
        if (port is < 1 or > 65_535) return false;
        return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
    }

    /// <summary>Binds <paramref name="port"/> on all interfaces for a moment; false (with the reason) when that fails.</summary>
    public static bool TryBindTcp(int port, out string? error)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            listener.Stop();
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ArgumentOutOfRangeException)
        {
            error = ex.Message;
            return false;
        }
    }
}
