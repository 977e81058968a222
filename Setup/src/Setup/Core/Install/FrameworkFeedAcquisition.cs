using Lorsalin.Common.FeedAcquisition;
using Lorsalin.Common.InstanceLayout;
using Setup.Core.Errors;

namespace Setup.Core.Install;

/// <summary>
/// Makes sure every package a framework manifest names is in the unpacked archive's package folder
/// with the sha256 the manifest gives it, fetching the missing ones from the NuGet feed.
/// </summary>
internal static class FrameworkFeedAcquisition
{
    /// <summary>
    /// A package already present must hash to its manifest sha256 (else <see cref="PayloadCorruptException"/>).
    /// A missing one is fetched from <paramref name="feedBaseUrl"/> with <paramref name="feedApiKey"/> when
    /// both are set, then from <paramref name="anonymousFeedBaseUrl"/>; none of them having it refuses the install.
    /// </summary>
    public static async Task EnsurePackagesPresentAsync(
        HttpClient http,
        string packageDir,
        IReadOnlyList<FrameworkManifestNuGetPackage> packages,
        string? feedBaseUrl,
        string? anonymousFeedBaseUrl,
        string? feedApiKey,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var feeds = new List<(string Url, string? Key)>();
        if (!string.IsNullOrWhiteSpace(feedBaseUrl) && !string.IsNullOrWhiteSpace(feedApiKey)) feeds.Add((feedBaseUrl, feedApiKey));
        if (!string.IsNullOrWhiteSpace(anonymousFeedBaseUrl)) feeds.Add((anonymousFeedBaseUrl, null));
        var fetcher = new NupkgFetcher(http);

        foreach (var package in packages)
        {
            var fileName = package.Id + "." + package.Version + ".nupkg";
            var present = Directory.Exists(packageDir)
                ? Directory.EnumerateFiles(packageDir, "*.nupkg").FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase))
                : null;
            if (present is not null)
            {
                var actual = NuGetPayloadLayout.ComputeSha256(present);
                if (!string.IsNullOrWhiteSpace(package.Sha256) && !actual.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new PayloadCorruptException(fileName, package.Sha256, actual);
                }
                continue;
            }

            var details = new List<string>();
            var fetched = false;
            foreach (var (url, key) in feeds)
            {
                NupkgFetchResult result;
                try
                {
                    result = await fetcher.FetchAsync(url, key, package.Id, package.Version, package.Sha256, packageDir, ct).ConfigureAwait(false);
                }
                catch (NupkgIntegrityException ex)
                {
                    throw new InstallationAbortedException(SetupErrorCode.Sha256Mismatch, ex.Message, ex);
                }
                if (result.Status == NupkgFetchStatus.Ok)
                {
                    fetched = true;
                    progress?.Report($"Fetched {package.Id} {package.Version} from {url}");
                    break;
                }
                details.Add($"{result.Status}: {result.Detail}");
            }

            if (!fetched)
            {
                throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                    $"Package '{package.Id}' {package.Version} is not in the framework archive and could not be fetched: "
                    + (feeds.Count == 0 ? "no feed is configured (a keyed feed needs its API key)." : string.Join("; ", details)));
            }
        }
    }
}
