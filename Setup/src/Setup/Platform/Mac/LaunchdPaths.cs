namespace Setup.Platform.Mac;

/// <summary>
/// Where launchd reads system daemons from.
/// </summary>
public static class LaunchdPaths
{
    public static string PlistPath(string label) => Path.Combine("/Library/LaunchDaemons", label + ".plist");
}
