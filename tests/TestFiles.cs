using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Lorsalin.Tests;

/// <summary>What several test classes need: the repository's folder, files written with their folders, a free loopback port.</summary>
internal static class TestFiles
{
    /// <summary>The repository root (the folder above tests/).</summary>
    public static readonly string Repo = Path.GetDirectoryName(Path.GetDirectoryName(SourcePath()))!;

    /// <summary>Writes <paramref name="text"/> to <paramref name="path"/>, creating its folder.</summary>
    public static void Write(string path, string text = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>A loopback port no one listened on when asked.</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string SourcePath([CallerFilePath] string path = "") => path;
}
