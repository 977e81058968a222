/*
 * Downloads a URL into a sibling ".part" file and then moves it onto the destination path. Both
 * public methods feed DownloadInternalAsync, which resumes from the existing .part length with a
 * Range header and retries 429 and 503 answers after a wait from RetryDelay.
 * WriteResponseBodyAsync then checks either the final size or a SHA-256 over the whole file. On a
 * mismatch it deletes the .part, so the next call starts from zero. Every throttle wait goes
 * through the settable Delay hook, which defaults to Task.Delay.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Setup.Core.Errors;

namespace Setup.Core.Net;

/// <summary>
/// Resumable HTTP file download with optional inline SHA-256 verification.
/// Streams via a <c>.part</c> file and renames atomically on success.
/// </summary>
public sealed class Downloader
{
    /// <summary>
    /// Counts requests, not waits: with 6, at most 5 waits happen, and a sixth throttled answer is
    /// passed on to WriteResponseBodyAsync, where EnsureSuccessStatusCode throws.
    /// </summary>
    internal const int MaxThrottleAttempts = 6;

    /// <summary>
    /// Caps each wait, Retry-After values included.
    /// </summary>
    internal static readonly TimeSpan MaxThrottleDelay = TimeSpan.FromSeconds(60);

    internal Func<TimeSpan, CancellationToken, Task> Delay { get; set; } = Task.Delay;

    private readonly HttpClient _httpClient;
    private readonly string _bearerToken;

    public Downloader(HttpClient httpClient)
        : this(httpClient, string.Empty)
    {
    }

    public Downloader(HttpClient httpClient, string bearerToken)
    {
        _httpClient = httpClient;
        // A null token is normalised, so the whitespace check before each request only ever sees a
        // string.
        _bearerToken = bearerToken ?? string.Empty;
    }

    public async Task DownloadWithResumeAsync(
        Uri url,
        string destinationPath,
        long? expectedSize,
        CancellationToken ct)
    {
        await DownloadInternalAsync(
            url,
            destinationPath,
            expectedSize,
            expectedSha256Hex: null,
            fileName: null,
            ct).ConfigureAwait(false);
    }

    public async Task DownloadAndVerifyAsync(
        Uri url,
        string destinationPath,
        string expectedSha256Hex,
        string? fileName,
        CancellationToken ct)
    {
        // A null hash would send the call down the unverified path, and a blank one could never
        // match, so both are rejected before any request is made.
        if (string.IsNullOrWhiteSpace(expectedSha256Hex))
        {
            throw new ArgumentException("Expected SHA-256 hash must not be empty.", nameof(expectedSha256Hex));
        }

        // No size is passed, so in this path only the hash is checked.
        await DownloadInternalAsync(
            url,
            destinationPath,
            expectedSize: null,
            expectedSha256Hex: expectedSha256Hex,
            fileName: fileName,
            ct).ConfigureAwait(false);
    }

    private async Task DownloadInternalAsync(
        Uri url,
        string destinationPath,
        long? expectedSize,
        string? expectedSha256Hex,
        string? fileName,
        CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(destinationPath);
        Directory.CreateDirectory(directory!);

        var partPath = destinationPath + ".part";
        var attempts = 1;
        while (true)
        {
            // The .part length is read again on each pass; for example, 1000 bytes left by an
            // earlier call give "Range: bytes=1000-".
            var resumeFrom = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (resumeFrom > 0)
            {
                request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
            }

            if (!string.IsNullOrWhiteSpace(_bearerToken))
            {
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_bearerToken}");
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);

            var throttled = response.StatusCode == HttpStatusCode.TooManyRequests
                || response.StatusCode == HttpStatusCode.ServiceUnavailable;
            if (throttled && attempts < MaxThrottleAttempts)
            {
                var delay = RetryDelay(response, attempts);
                // The throttled response is disposed before the wait, since the using block below
                // covers only the response that is kept.
                response.Dispose();
                await Delay(delay, ct).ConfigureAwait(false);
                attempts++;
                continue;
            }

            using (response)
            {
                await WriteResponseBodyAsync(
                    response,
                    destinationPath,
                    resumeFrom,
                    expectedSize,
                    expectedSha256Hex,
                    fileName,
                    ct).ConfigureAwait(false);
            }

            // Only throttling loops; any other status, including errors, ends the loop after one
            // pass.
            return;
        }
    }

    /// <summary>
    /// Computes the delay before the next throttle retry: it honours a
    /// Retry-After header (delta-seconds or HTTP-date), otherwise falls back to
    /// a capped exponential backoff keyed off the attempt number.
    /// </summary>
    internal static TimeSpan RetryDelay(HttpResponseMessage response, int attempt)
    {
        var retryAfter = response.Headers.RetryAfter;
        TimeSpan delay;
        if (retryAfter?.Delta is { } delta)
        {
            delay = delta;
        }
        else if (retryAfter?.Date is { } date)
        {
            // A date already in the past gives a negative span, which is clamped to zero below.
            delay = date - DateTimeOffset.UtcNow;
        }
        else
        {
            // Backoff doubles per attempt: attempt 1 waits 2 s, attempt 5 waits 32 s. The loop
            // never passes an attempt above 5, so the 60 s cap only bites on Retry-After values.
            delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
        }

        if (delay < TimeSpan.Zero)
        {
            delay = TimeSpan.Zero;
        }

        return delay > MaxThrottleDelay ? MaxThrottleDelay : delay;
    }

    private async Task WriteResponseBodyAsync(
        HttpResponseMessage response,
        string destinationPath,
        long resumeFrom,
        long? expectedSize,
        string? expectedSha256Hex,
        string? fileName,
        CancellationToken ct)
    {
        var partPath = destinationPath + ".part";

        // A failing status throws here, before the .part file is opened, so bytes from earlier
        // calls stay in place.
        response.EnsureSuccessStatusCode();

        // A server that ignores the range answers with the whole body, so the .part file starts over.
        if (response.StatusCode != HttpStatusCode.PartialContent) resumeFrom = 0;

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // On a 206 answer, append mode keeps the bytes from earlier attempts, so new data lands
        // after the resume offset.
        await using var output = new FileStream(
            partPath,
            resumeFrom > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 81920,
            useAsync: true);

        if (expectedSha256Hex is null)
        {
            await source.CopyToAsync(output, ct).ConfigureAwait(false);
            await output.FlushAsync(ct).ConfigureAwait(false);
            // The stream is closed before its length is measured, so the measured length includes
            // every written byte.
            output.Close();

            // The expected size is compared with the whole .part, resumed bytes included.
            if (expectedSize is long size)
            {
                var actual = new FileInfo(partPath).Length;
                if (actual != size)
                {
                    File.Delete(partPath);
                    throw new InvalidOperationException(
                        $"Downloaded size mismatch: expected {size}, got {actual}.");
                }
            }
        }
        else
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // Bytes kept from an earlier call never passed through this hash, so they are read
            // back from the .part first. This must finish before new bytes are appended.
            // FileShare.ReadWrite is needed because the output stream already holds write access.
            if (resumeFrom > 0)
            {
                output.Flush();
                await using var resumeSource = new FileStream(
                    partPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite,
                    bufferSize: 81920,
                    useAsync: true);

                var resumeBuffer = new byte[81920];
                int resumeRead;
                while ((resumeRead = await resumeSource.ReadAsync(resumeBuffer, ct).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(resumeBuffer, 0, resumeRead);
                }
            }

            var buffer = new byte[81920];
            int read;
            // Each chunk is hashed and then written in the same order, so the digest covers
            // exactly the file's bytes.
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }

            await output.FlushAsync(ct).ConfigureAwait(false);
            output.Close();

            // Convert.ToHexString yields uppercase, so the comparison ignores case, and the
            // exception reports the expected value uppercased to match.
            var actualHex = Convert.ToHexString(hash.GetHashAndReset());
            if (!actualHex.Equals(expectedSha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(partPath);
                throw new PayloadCorruptException(
                    fileName ?? Path.GetFileName(destinationPath),
                    expectedSha256Hex.ToUpperInvariant(),
                    actualHex);
            }
        }

        // File.Move without overwrite throws if the target exists, so any old file is removed
        // first.
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(partPath, destinationPath);
    }
}
