namespace Lorsalin.Common.HostRuntime;

/// <summary>Launch-relevant file facts: the Unix execute bits a copy must keep.</summary>
internal static class HostLaunchCore
{
    const UnixFileMode ExecuteBits = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    /// <summary>
    /// Gives <paramref name="target"/> the execute bits <paramref name="source"/> carries. True when a
    /// bit was carried; always false on Windows, which keeps no execute bit.
    /// </summary>
    public static bool CarryExecutableMode(string source, string target)
    {
        if (OperatingSystem.IsWindows()) return false;
        var bits = File.GetUnixFileMode(source) & ExecuteBits;
        if (bits == 0) return false;
        File.SetUnixFileMode(target, File.GetUnixFileMode(target) | bits);
        return true;
    }

    /// <summary>True when <paramref name="path"/> is a file that can be launched directly (an execute bit on Unix).</summary>
    public static bool IsExecutable(string path) =>
        File.Exists(path) && (OperatingSystem.IsWindows() || (File.GetUnixFileMode(path) & ExecuteBits) != 0);
}
