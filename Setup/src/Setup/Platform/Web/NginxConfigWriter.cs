namespace Setup.Platform.Web;

/// <summary>
/// Writes one reverse-proxy site for an instance, has <c>nginx -t</c> accept the whole configuration
/// with it (a rejected site is rolled back) and reloads nginx.
/// </summary>
public sealed class NginxConfigWriter
{
    public sealed record NginxSiteSpec(
        string SiteName,
        string ServerName,
        int ListenPort,
        string UpstreamHost,
        int UpstreamPort,
        string? RootPath,
        string? FallbackPath,
        string? CertificatePath,
        string? CertificateKeyPath,
        bool UseCertbot,
        string? CertbotEmail);

    public void CreateOrUpdate(NginxSiteSpec spec)
    {
        var paths = NginxPaths.Resolve();
        if (!paths.Available) throw new InvalidOperationException("nginx is not installed (no nginx binary found).");
        Directory.CreateDirectory(paths.ConfDirectory);
        var file = Path.Combine(paths.ConfDirectory, spec.SiteName + ".conf");
        // Debian layout: the site is enabled by a link in sites-enabled.
        var link = Path.GetFileName(paths.ConfDirectory) == "sites-available"
            ? Path.Combine(Path.GetDirectoryName(paths.ConfDirectory)!, "sites-enabled", spec.SiteName + ".conf")
            : null;
        var previous = File.Exists(file) ? File.ReadAllText(file) : null;
        File.WriteAllText(file, Render(spec));
        if (link is not null)
        {
            File.Delete(link);
            File.CreateSymbolicLink(link, file);
        }

        var (exitCode, output) = PlatformProcess.Run(paths.Binary, "-t");
        if (exitCode != 0)
        {
            if (previous is not null) File.WriteAllText(file, previous);
            else
            {
                File.Delete(file);
                if (link is not null) File.Delete(link);
            }
            throw new InvalidOperationException($"nginx -t rejected site '{spec.SiteName}' (left as before): {output}");
        }

        if (OperatingSystem.IsMacOS())
        {
            // Homebrew nginx: signal the running master, or start it when none runs.
            if (PlatformProcess.Run(paths.Binary, "-s", "reload").ExitCode != 0) PlatformProcess.Check(paths.Binary);
        }
        else
        {
            PlatformProcess.Check("systemctl", "reload-or-restart", "nginx");
        }

        if (spec.UseCertbot)
        {
            if (spec.ServerName == "_")
                throw new InvalidOperationException("certbot needs the site's host name; none was given.");
            string[] contact = string.IsNullOrWhiteSpace(spec.CertbotEmail) ? ["--register-unsafely-without-email"] : ["-m", spec.CertbotEmail];
            PlatformProcess.Check("certbot", ["--nginx", "--non-interactive", "--agree-tos", "--redirect", "-d", spec.ServerName, .. contact]);
        }
    }

    private static string Render(NginxSiteSpec spec)
    {
        var tls = !string.IsNullOrWhiteSpace(spec.CertificatePath) && !string.IsNullOrWhiteSpace(spec.CertificateKeyPath);
        var listen = tls && spec.ListenPort == 443 ? "    listen 443 ssl;\n" : $"    listen {spec.ListenPort};\n";
        if (tls && spec.ListenPort != 443) listen += "    listen 443 ssl;\n";
        if (tls) listen += $"    ssl_certificate {spec.CertificatePath};\n    ssl_certificate_key {spec.CertificateKeyPath};\n";
        var files = spec.RootPath is null ? string.Empty : $"    root {spec.RootPath};\n";
        if (spec.FallbackPath is not null) files += $"    error_page 502 503 504 {spec.FallbackPath};\n";
        // With a root, files on disk are served first and the rest goes to the host.
        var locations = spec.RootPath is null
            ? "    location / {\n"
            : "    location / {\n        try_files $uri @host;\n    }\n\n    location @host {\n";
        return $$"""
            # Lorsalin site '{{spec.SiteName}}' - written by Setup; re-running the installer rewrites it.
            server {
            {{listen}}    server_name {{spec.ServerName}};
                client_max_body_size 100m;
            {{files}}
            {{locations}}        proxy_pass http://{{spec.UpstreamHost}}:{{spec.UpstreamPort}};
                    proxy_http_version 1.1;
                    proxy_set_header Host $host;
                    proxy_set_header X-Real-IP $remote_addr;
                    proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;
                    proxy_set_header X-Forwarded-Proto $scheme;
                    proxy_set_header Upgrade $http_upgrade;
                    proxy_set_header Connection $http_connection;
                    proxy_read_timeout 300s;
                }
            }

            """;
    }
}
