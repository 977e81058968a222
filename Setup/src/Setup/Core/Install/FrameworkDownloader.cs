using System.Text.Json;
using Setup.Core.Net;
using Setup.Core.Serialization;

namespace Setup.Core.Install;

/// <summary>
/// Asks the Store for each category's framework release
/// (<c>GET {store}{apiPath}?category={Category}</c>, Bearer when a token is set, answered with
/// <see cref="FrameworkEnvelope{T}"/> of <see cref="FrameworkReleaseDto"/>) and downloads its ZIP through
/// <see cref="Downloader"/> (resume, 429/503 back-off, sha256 check).
/// </summary>
internal sealed class FrameworkDownloader(HttpClient http, string bearerToken)
{
    /// <summary>Release and verified ZIP path per category, in the order asked.</summary>
    public async Task<Dictionary<FrameworkCategoryKind, (FrameworkReleaseDto Dto, string ZipPath)>> DownloadAllAsync(
        string storeBaseUrl,
        string storeApiPath,
        IReadOnlyList<FrameworkCategoryKind> categories,
        string tempRoot,
        CancellationToken ct)
    {
        var baseUri = new Uri(storeBaseUrl.TrimEnd('/') + "/");
        var downloader = new Downloader(http, bearerToken);
        var result = new Dictionary<FrameworkCategoryKind, (FrameworkReleaseDto, string)>();
        foreach (var category in categories)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                storeBaseUrl.TrimEnd('/') + storeApiPath + "?category=" + Uri.EscapeDataString(category.ToString()));
            if (!string.IsNullOrWhiteSpace(bearerToken)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearerToken);
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Store answered {(int)response.StatusCode} for the {category} framework release: {body}");
            }

            var envelope = JsonSerializer.Deserialize<FrameworkEnvelope<FrameworkReleaseDto>>(body, SetupJsonOptions.Read);
            var dto = envelope is { Success: true, Data: not null } ? envelope.Data
                : throw new InvalidOperationException($"Store has no {category} framework release: {envelope?.Message}");
            if (string.IsNullOrWhiteSpace(dto.DownloadUrl) || string.IsNullOrWhiteSpace(dto.Sha256))
            {
                throw new InvalidOperationException($"The {category} framework release names no download URL or sha256.");
            }

            // Named by content, so a resumed .part always belongs to the same release bytes.
            var zipPath = Path.Combine(tempRoot, $"{category}-{dto.Sha256.ToLowerInvariant()[..Math.Min(16, dto.Sha256.Length)]}.zip");
            await downloader.DownloadAndVerifyAsync(new Uri(baseUri, dto.DownloadUrl), zipPath, dto.Sha256, $"{category}.zip", ct).ConfigureAwait(false);
            if (dto.SizeBytes > 0 && new FileInfo(zipPath).Length != dto.SizeBytes)
            {
                throw new InvalidOperationException($"The {category} framework package is {new FileInfo(zipPath).Length} bytes, the Store announced {dto.SizeBytes}.");
            }

            result[category] = (dto, zipPath);
        }

        return result;
    }
}
