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
