using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorsalin.Common.FeedAcquisition;

/// <summary>
/// Carries integrity failures of a fetched package separately from the status values below.
/// </summary>
internal sealed class NupkgIntegrityException : Exception
{
  internal NupkgIntegrityException(string message) : base(message) { }
}

/// <summary>
/// Only Ok carries a path and hash; every other status carries just a detail message, with path and
/// hash null.
/// </summary>
internal readonly struct NupkgFetchResult
{
  private NupkgFetchResult(NupkgFetchStatus status, string? path, string? sha256, string? detail)
  {
    this.Status = status;
    this.Path = path;
    this.Sha256 = sha256;
    this.Detail = detail;
  }

  internal NupkgFetchStatus Status { get; }
  internal string? Path { get; }
  internal string? Sha256 { get; }
  internal string? Detail { get; }

  internal static NupkgFetchResult Ok(string path, string sha256)
    => new(NupkgFetchStatus.Ok, path, sha256, null);

  internal static NupkgFetchResult NotFound(string detail)
    => new(NupkgFetchStatus.NotFound, null, null, detail);

  internal static NupkgFetchResult Unreachable(string detail)
    => new(NupkgFetchStatus.Unreachable, null, null, detail);

  internal static NupkgFetchResult NoCredential(string detail)
    => new(NupkgFetchStatus.NoCredential, null, null, detail);
}

/// <summary>
/// Fetches one package from a NuGet v3 flat-container feed
/// (<c>{feed}/{id-lower}/{version-lower}/{id-lower}.{version-lower}.nupkg</c>) into a directory as
/// <c>{Id}.{Version}.nupkg</c>, checking its sha256 before it is put in place.
/// </summary>
internal sealed class NupkgFetcher(HttpClient http)
{
  /// <summary>The request header a keyed feed reads its API key from.</summary>
  internal const string ApiKeyHeader = "X-NuGet-ApiKey";

  /// <summary>
  /// Ok with the path and sha256, or the status that kept the package out. A body whose sha256 is not
  /// <paramref name="expectedSha256"/> throws <see cref="NupkgIntegrityException"/> and leaves nothing behind.
  /// </summary>
  internal async Task<NupkgFetchResult> FetchAsync(
    string feedBaseUrl, string? apiKey, string id, string version, string? expectedSha256,
    string destinationDir, CancellationToken ct)
  {
    var idLower = id.ToLowerInvariant();
    var versionLower = version.ToLowerInvariant();
    var url = $"{feedBaseUrl.TrimEnd('/')}/{idLower}/{versionLower}/{idLower}.{versionLower}.nupkg";
    using var request = new HttpRequestMessage(HttpMethod.Get, url);
    if (!string.IsNullOrEmpty(apiKey)) request.Headers.TryAddWithoutValidation(ApiKeyHeader, apiKey);

    byte[] body;
    try
    {
      using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
      switch ((int)response.StatusCode)
      {
        case 404: return NupkgFetchResult.NotFound($"{url} answered 404");
        case 401 or 403: return NupkgFetchResult.NoCredential($"{url} answered {(int)response.StatusCode}");
        case < 200 or > 299: return NupkgFetchResult.Unreachable($"{url} answered {(int)response.StatusCode}");
      }
      body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
    catch (HttpRequestException ex)
    {
      return NupkgFetchResult.Unreachable($"{url}: {ex.Message}");
    }

    var sha = Convert.ToHexStringLower(SHA256.HashData(body));
    if (!string.IsNullOrWhiteSpace(expectedSha256) && !sha.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
      throw new NupkgIntegrityException($"Package {id} {version} from {url} has sha256 {sha}, expected {expectedSha256}.");

    Directory.CreateDirectory(destinationDir);
    var path = Path.Combine(destinationDir, $"{id}.{version}.nupkg");
    await File.WriteAllBytesAsync(path, body, ct).ConfigureAwait(false);
    return NupkgFetchResult.Ok(path, sha);
  }
}
