namespace Setup.Platform.Web;

/// <summary>
/// Where nginx lives: the distribution package on Linux (site files in <c>sites-available</c>, else
/// <c>conf.d</c>), Homebrew on macOS (site files in <c>etc/nginx/servers</c>).
/// </summary>
public sealed record NginxPaths(bool Available, string Binary, string ConfDirectory)
{
    public static NginxPaths Resolve()
    {
        if (OperatingSystem.IsMacOS())
        {
            var brewBinary = PlatformProcess.FindTool("nginx", "/opt/homebrew/bin/nginx", "/usr/local/bin/nginx");
            var prefix = brewBinary?.StartsWith("/opt/homebrew/", StringComparison.Ordinal) == true ? "/opt/homebrew" : "/usr/local";
            return new(brewBinary is not null, brewBinary ?? "nginx", Path.Combine(prefix, "etc", "nginx", "servers"));
        }
        var binary = PlatformProcess.FindTool("nginx", "/usr/sbin/nginx");
        var confDirectory = Directory.Exists("/etc/nginx/sites-available") ? "/etc/nginx/sites-available" : "/etc/nginx/conf.d";
        return new(binary is not null, binary ?? "nginx", confDirectory);
    }
}
