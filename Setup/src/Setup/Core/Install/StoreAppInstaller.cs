/*
 * Installs the Store's base apps into an instance directory one at a time and stops at the first
 * failure. InstallAsync fetches the catalog. For each app, InstallSingleAppAsync requests a grant,
 * downloads the package, checks it with the caller's public key and the manifest checksums,
 * extracts one application version into a staging folder and renames it into place. The
 * instance.json update runs inside the promotion step, so a failed registry write rolls the
 * directories back; settings.xml registration follows after promotion. Failures inside a stage
 * surface as StoreAppInstallStepException carrying a step name, which InstallAsync turns into the
 * result's Error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Setup.Core.Errors;
using Setup.Core.Net;
using Setup.Core.Serialization;
using Lorsalin.Common.Trust;

namespace Setup.Core.Install
{
    /// <summary>
    /// Acquires base apps from Store (all-or-nothing).
    /// Workflow per base app:
    ///   1. GET  {storeBaseUrl}/api/instance/baseapps → Apps[]
    ///   2. POST {storeBaseUrl}/api/instance/install   → { downloadUrl, manifestSha256, ... }
    ///   3. GET  downloadUrl → stream-download to downloads/{name}.crpck + verify SHA-256
    ///   4. Parse CRPCK (ZIP), verify Store RSA signature using the externally pinned public key
    ///   5. Verify per-file SHA-256 checksums listed in CRPCK manifest.json
    ///   6. Extract Applications/{AppName}/{Version}/** into a staging directory and promote it
    ///   7. Upsert Version/instance.json
    ///   8. Register the app in Sites/localhost/settings.xml
    ///
    /// The first failure stops the run and is reported through the returned result.
    /// </summary>
    public sealed class StoreAppInstaller
    {
        // Version-free routes.
        private const string BaseAppsPath = "/api/instance/baseapps";
        private const string InstallPath = "/api/instance/install";
        /// <summary>
        /// Packages are saved under {instanceRoot}/downloads as {sanitized display name}.crpck, one
        /// folder shared by all apps.
        /// </summary>
        private const string DownloadsDirName = "downloads";

        private readonly HttpClient _http;

        public StoreAppInstaller(HttpClient httpClient)
        {
            _http = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Run the all-or-nothing install pipeline. The result reports success when every
        /// base app installed cleanly; on the first failure it carries the error and the
        /// remaining apps are not attempted. Cancellation is rethrown.
        /// </summary>
        public async Task<StoreAppInstallResult> InstallAsync(
            string storeBaseUrl,
            string instanceRoot,
            string instanceId,
            string instanceJwt,
            string? publicKeyOverrideBase64,
            IProgress<string>? progress,
            CancellationToken ct)
        {
            StoreAppInstallResult result = new StoreAppInstallResult();
            // Trailing slashes are trimmed so the route constants, which start with '/', join
            // without a double slash; a null URL becomes an empty string.
            string baseUrl = (storeBaseUrl ?? string.Empty).TrimEnd('/');

            // 1. Fetch the baseapps list.
            BaseAppsResponse listResp;
            // Cancellation passes through the first catch; any other exception, including a
            // non-success status or an unrecognized body from FetchBaseAppsAsync, becomes a failed
            // result instead of a throw.
            try
            {
                progress?.Report("Querying Store base apps at " + baseUrl + BaseAppsPath + " ...");
                listResp = await FetchBaseAppsAsync(baseUrl, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = "Base-app catalog lookup failed: " + ex.Message;
                return result;
            }

            // This check comes before the key check, so a run with an empty catalog succeeds even
            // when no pinned key was supplied, and Installed stays empty.
            if (listResp.Apps is null || listResp.Apps.Count == 0)
            {
                // Empty list is permitted — installer continues without base apps.
                progress?.Report("Store reported no base apps to install — skipping app installation.");
                result.Success = true;
                return result;
            }

            // 2. For each base app: install → verify signature → extract → upsert ledger.
            string? publicKeyBase64 = publicKeyOverrideBase64;
            // The key is only required once there is at least one app to install; a
            // whitespace-only value counts as missing.
            if (string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                result.Success = false;
                result.Error = "Externally pinned Store package public key is required; catalog-provided keys are not trusted.";
                return result;
            }

            // Apps install in catalog order. When one fails the loop stops, but apps already
            // promoted stay on disk and stay in result.Installed while Success is false.
            foreach (BaseAppDto app in listResp.Apps)
            {
                ct.ThrowIfCancellationRequested();
                // The name is computed here as well so the error text can name the app even when
                // InstallSingleAppAsync throws before returning anything.
                string appName = app.Name ?? app.AppKey ?? "<unnamed>";

                try
                {
                    InstalledAppInfo installed = await InstallSingleAppAsync(
                        baseUrl, instanceRoot, instanceId, instanceJwt,
                        publicKeyBase64!, app, progress, ct).ConfigureAwait(false);
                    result.Installed.Add(installed);
                }
                catch (OperationCanceledException) { throw; }
                catch (StoreAppInstallStepException stepEx)
                {
                    // The step name identifies the stage, e.g. a checksum failure reads "App 'Foo'
                    // failed at step 'verify-checksums': ...".
                    result.Success = false;
                    result.Error = $"App '{appName}' failed at step '{stepEx.Step}': {stepEx.Message}";
                    return result;
                }
                catch (Exception ex)
                {
                    // Other exceptions, such as an IOException from the directory moves during
                    // promotion, are reported without a step name.
                    result.Success = false;
                    result.Error = $"App '{appName}' installation failed: " + ex.Message;
                    return result;
                }
            }

            result.Success = true;
            return result;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Core install pipeline
        // ─────────────────────────────────────────────────────────────────────

        private async Task<InstalledAppInfo> InstallSingleAppAsync(
            string baseUrl,
            string instanceRoot,
            string instanceId,
            string instanceJwt,
            string publicKeyBase64,
            BaseAppDto app,
            IProgress<string>? progress,
            CancellationToken ct)
        {
            // The display name falls back to the app key, then to a placeholder; it names the
            // package file, the instance.json SolutionName and the settings.xml Name.
            string appName = app.Name ?? app.AppKey ?? "<unnamed>";
            // AppKey is the only required catalog field; it is sent as AppId in the install
            // request.
            if (string.IsNullOrWhiteSpace(app.AppKey))
            {
                throw new StoreAppInstallStepException("install-request", "Base-app entry has no appKey.");
            }

            // ── Step 3a: POST /api/instance/install for a download URL + SHA-256 ──
            progress?.Report($"[{appName}] Requesting install grant from Store ...");
            // A null LatestVersion sends a request body with no Version property at all.
            InstallGrantDto grant = await RequestInstallGrantAsync(
                baseUrl, instanceId, instanceJwt, app.AppKey, app.LatestVersion, ct).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(grant.DownloadUrl))
            {
                throw new StoreAppInstallStepException("install-request", "Store response did not include a downloadUrl.");
            }
            // After both checks the URL is resolved: an absolute http(s) URL is used as is,
            // "files/a.crpck" resolves under baseUrl + "/", and "/files/a.crpck" resolves against
            // the Store host root, dropping any path in baseUrl.
            if (string.IsNullOrWhiteSpace(grant.ManifestSha256))
            {
                throw new StoreAppInstallStepException("install-request", "Store response did not include a manifestSha256.");
            }

            // A root-relative path parses as an absolute file: URI on Unix, so that form is resolved
            // against the Store as well.
            Uri downloadUri = Uri.TryCreate(grant.DownloadUrl, UriKind.Absolute, out Uri? abs) && !abs.IsFile
                ? abs
                : new Uri(new Uri(baseUrl + "/"), grant.DownloadUrl);

            // ── Step 3b: download + verify SHA-256 ──
            string downloadsDir = Path.Combine(instanceRoot, DownloadsDirName);
            Directory.CreateDirectory(downloadsDir);
            // For example, a display name containing '/' gives a file name with '_' in its place;
            // which other characters are replaced depends on the platform.
            string crpckPath = Path.Combine(downloadsDir, SanitizeFileName(appName) + ".crpck");
            progress?.Report($"[{appName}] Downloading package to {crpckPath} ...");

            // Only PayloadCorruptException is mapped to the package-download step; other download
            // exceptions reach InstallAsync's general catch, and this method does not delete
            // crpckPath for them.
            Downloader downloader = new Downloader(_http, instanceJwt);
            try
            {
                await downloader.DownloadAndVerifyAsync(downloadUri, crpckPath, grant.ManifestSha256, appName + ".crpck", ct)
                    .ConfigureAwait(false);
            }
            catch (PayloadCorruptException pce)
            {
                throw new StoreAppInstallStepException("package-download", pce.Message);
            }
            progress?.Report($"[{appName}] Package SHA-256 verified.");

            // ── Step 3c: verify Store RSA signature + per-file checksums ──
            string installedRoot = string.Empty;
            // stagingRoot stays empty until a staging path is chosen; the finally block
            // quarantines whatever path it holds, so clearing it after promotion is what marks
            // success.
            string stagingRoot = string.Empty;
            string installedName;
            string installedVersion;
            VerifiedInstallReceipt installReceipt;
            try
            {
                progress?.Report($"[{appName}] Verifying Store package signature ...");
                // The key is decoded again for each app; the bytes go straight to the receipt
                // factory.
                byte[] storePubKey = ReadStorePublicKey(publicKeyBase64);
                // The receipt is built from the downloaded file, so the signature is checked on
                // the exact bytes that are extracted later.
                installReceipt = VerifyStoreSignature(crpckPath, storePubKey);
                progress?.Report($"[{appName}] Store signature OK.");

                progress?.Report($"[{appName}] Verifying per-file checksums ...");
                // Checksums are checked after the signature call, so the manifest they come from
                // has already passed it.
                VerifyPerFileChecksums(crpckPath, ct);

                (installedName, installedVersion) = ResolveInstalledAppDirectory(crpckPath, appName);
                // ResolveInstalledAppDirectory returns an empty version when no
                // Applications/{name}/{version} segment was found; the catalog's LatestVersion
                // fills the gap.
                if (string.IsNullOrEmpty(installedVersion))
                {
                    installedVersion = app.LatestVersion ?? string.Empty;
                }
                installedRoot = Path.Combine(instanceRoot,
                    "Applications",
                    installedName,
                    installedVersion);
                // The receipt path of the version now at installedRoot is checked before anything
                // is staged, so whatever EnsureWriteCompatible throws stops the install with
                // nothing extracted.
                string activeReceiptPath = Path.Combine(installedRoot, ".lorsalin", "verified-install.json");
                installReceipt.EnsureWriteCompatible(activeReceiptPath);
                // Staging sits beside the target as installedRoot.installing.{32 hex digits}, so
                // promotion is a rename within the same parent directory.
                stagingRoot = installedRoot + ".installing." + Guid.NewGuid().ToString("N");

                // ── Step 3d: provision the verified version in an isolated stage ──
                progress?.Report($"[{appName}] Extracting package into an isolated staging directory ...");
                await ExtractPackageVersionAsync(
                        crpckPath, stagingRoot, installedName, installedVersion, ct)
                    .ConfigureAwait(false);
                // The receipt is written after extraction, and ExtractPackageVersionAsync refuses
                // any package carrying its own verified-install.json, so the only copy in staging
                // is the installer's.
                installReceipt.WriteAtomic(Path.Combine(stagingRoot, ".lorsalin", "verified-install.json"));
                // The instance.json update must run inside the callback, after the move, because
                // the new-solution path reads app.xml from installedRoot, and a failure there
                // rolls the directories back.
                PromoteStagedVersion(stagingRoot, installedRoot, () =>
                {
                    progress?.Report($"[{appName}] Updating Version/instance.json ...");
                    UpsertInstanceJson(instanceRoot, appName, installedName, installedVersion, progress);
                });
                // Nothing is left to quarantine, because the staging folder has been renamed into
                // place.
                stagingRoot = string.Empty;
            }
            catch (StoreAppInstallStepException)
            {
                // Only step failures remove the downloaded package; other exceptions leave it in
                // the downloads folder.
                TryDeleteFile(crpckPath);
                throw;
            }
            finally
            {
                // Runs on every exit, including cancellation; a staging folder left by a failed
                // step is renamed to .failed.{guid} rather than deleted.
                QuarantineDirectory(stagingRoot);
            }

            // Registration in settings.xml happens after promotion and outside the try. If it
            // fails, the new version stays installed and recorded in instance.json while the
            // result reports an error.
            progress?.Report($"[{appName}] Extracted as Applications/{installedName}/{installedVersion}.");

            // ── Step 3e: register the newly extracted app in Sites/localhost/settings.xml ──
            EnsureSettingsXmlApplicationItem(instanceRoot, appName, progress);

            // The returned name is the display name, not the directory name resolved from the
            // archive.
            return new InstalledAppInfo { Name = appName, Version = installedVersion };
        }

        // ─────────────────────────────────────────────────────────────────────
        // HTTP — catalog + install grant
        // ─────────────────────────────────────────────────────────────────────

        private async Task<BaseAppsResponse> FetchBaseAppsAsync(string baseUrl, CancellationToken ct)
        {
            string url = baseUrl + BaseAppsPath;
            using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, url);
            // No JWT is attached to /api/instance/baseapps.
            using HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);

            // The body is read before the status check; on a failure status only the code and URL
            // are reported and the body is dropped.
            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"HTTP {(int)resp.StatusCode} at {url}");

            // Body may either be a bare BaseAppsResponse or wrapped in the Store envelope.
            BaseAppsResponse? flat = TryDeserialize<BaseAppsResponse>(json);
            // A flat body is recognized by a non-null Apps. An envelope body also deserializes
            // into BaseAppsResponse, but with Apps null, so it falls through to the wrapped
            // attempt.
            if (flat?.Apps is not null) return flat;

            Envelope<BaseAppsResponse>? wrapped =
                TryDeserialize<Envelope<BaseAppsResponse>>(json);
            // An empty Apps array in either shape counts as a catalog and is returned, leading to
            // the no-apps success path.
            if (wrapped?.Data is not null) return wrapped.Data;

            // Still nothing — the body is no catalog, so it is not read as an empty one.
            throw new InvalidOperationException($"The answer at {url} is not a base-app catalog.");
        }

        private async Task<InstallGrantDto> RequestInstallGrantAsync(
            string baseUrl,
            string instanceId,
            string instanceJwt,
            string appKey,
            string? version,
            CancellationToken ct)
        {
            string url = baseUrl + InstallPath;
            using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url);
            // TryAddWithoutValidation skips header parsing of the bearer value; the JWT is sent as
            // given.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + instanceJwt);
            // Two request types keep Version out of the JSON entirely when the catalog gave none,
            // rather than sending a null value.
            string bodyJson = version is null
                ? JsonSerializer.Serialize(new InstallRequestDto { InstanceId = instanceId, AppId = appKey }, SetupJsonContext.Default.InstallRequestDto)
                : JsonSerializer.Serialize(new InstallRequestWithVersionDto { InstanceId = instanceId, AppId = appKey, Version = version }, SetupJsonContext.Default.InstallRequestWithVersionDto);
            req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            using HttpResponseMessage resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);

            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // On an error status the body is read as an envelope only to borrow its Message; a
                // non-JSON body yields just the status text.
                string? storeMsg = TryDeserialize<Envelope<InstallGrantDto>>(json)?.Message;
                throw new StoreAppInstallStepException("install-request",
                    $"HTTP {(int)resp.StatusCode} at {url}" +
                    (string.IsNullOrWhiteSpace(storeMsg) ? string.Empty : ": " + storeMsg));
            }

            // The envelope shape is tried first because a flat grant body also parses as an
            // Envelope, just with Data null, so the flat parse then takes over.
            Envelope<InstallGrantDto>? wrapped = TryDeserialize<Envelope<InstallGrantDto>>(json);
            if (wrapped?.Data is not null) return wrapped.Data;

            // A JSON object of any other shape still parses here with null fields, and the
            // caller's downloadUrl check rejects it; only non-object or invalid JSON reaches this
            // throw.
            InstallGrantDto? flat = TryDeserialize<InstallGrantDto>(json);
            if (flat is null)
                throw new StoreAppInstallStepException("install-request", "Install response was not valid JSON.");
            return flat;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Crypto — public key import + signature verification
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Parse the externally pinned Store package RSA public key (SPKI DER,
        /// base64-encoded) used to verify every .crpck downloaded from Store.
        /// </summary>
        private static byte[] ReadStorePublicKey(string publicKeyBase64)
        {
            // This repeats the check InstallAsync makes before any app is attempted.
            if (string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                throw new StoreAppInstallStepException("verify-signature",
                    "Externally pinned Store package public key is unavailable.");
            }

            try
            {
                // Surrounding whitespace is trimmed before decoding; the decoded bytes are not
                // parsed as a key here.
                return Convert.FromBase64String(publicKeyBase64.Trim());
            }
            catch (FormatException fe)
            {
                throw new StoreAppInstallStepException("verify-signature",
                    "Store package public key is not valid base64: " + fe.Message);
            }
        }

        /// <summary>
        /// Verify Store's RSA signature over the CRPCK file's top-level manifest.json entry.
        /// Per-file SHA-256 integrity is also checked separately via
        /// <see cref="VerifyPerFileChecksums"/>; this method owns the root manifest signature.
        /// </summary>
        private static VerifiedInstallReceipt VerifyStoreSignature(string crpckPath, byte[] spkiBytes)
        {
            try
            {
                // The whole-file SHA-256 is computed by reopening the downloaded file. Exceptions
                // outside the four listed types escape unchanged and are reported by InstallAsync
                // without a step name.
                return VerifiedInstallReceipt.CreateFromVerifiedArchive(
                    crpckPath, ComputeFileSha256Hex(crpckPath), "manifest.sig.store", spkiBytes);
            }
            catch (Exception ex) when (
                ex is InvalidDataException ||
                ex is InvalidOperationException ||
                ex is CryptographicException ||
                ex is JsonException)
            {
                throw new StoreAppInstallStepException("verify-signature",
                    "Store package signature verification failed: " + ex.Message);
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // CRPCK manifest checksum + extraction
        // ─────────────────────────────────────────────────────────────────────

        private static void VerifyPerFileChecksums(string crpckPath, CancellationToken ct)
        {
            using ZipArchive archive = ZipFile.OpenRead(crpckPath);
            // A missing manifest.json surfaces under the verify-signature step name, the one
            // ReadRequiredEntry uses.
            byte[] manifestBytes = ReadRequiredEntry(archive, "manifest.json");
            CrpckManifestDto manifest;
            try
            {
                // The options are case-insensitive, so "checksum" and "files" keys in any casing
                // fill the DTO.
                manifest = JsonSerializer.Deserialize<CrpckManifestDto>(manifestBytes, s_jsonOpts)
                    ?? throw new JsonException("manifest.json deserialized to null.");
            }
            catch (JsonException ex)
            {
                throw new StoreAppInstallStepException("verify-checksums", "manifest.json parse error: " + ex.Message);
            }

            // Without a checksum section the payload would go unverified, so the package is refused.
            if (manifest.Checksum?.Files is null)
                throw new StoreAppInstallStepException("verify-checksums", "manifest.json has no checksum section.");

            // Each listed entry is hashed and compared as hex ignoring case, e.g. an expected
            // "AB12…" matches a computed "ab12…".
            foreach (KeyValuePair<string, string> kv in manifest.Checksum.Files)
            {
                ct.ThrowIfCancellationRequested();
                string relativePath = kv.Key;
                string expectedSha = kv.Value;

                // Reserved Store-owned root entries are not represented in checksum.files.
                if (IsReservedEntryName(relativePath)) continue;

                // Lookup tries the key as written, then with backslashes turned into forward
                // slashes, e.g. the key "bin\x.dll" finds the entry "bin/x.dll".
                ZipArchiveEntry? entry = archive.GetEntry(relativePath)
                    ?? archive.GetEntry(relativePath.Replace('\\', '/')) ?? throw new StoreAppInstallStepException(
                                       "verify-checksums",
                                       $"Entry '{relativePath}' listed in checksum.files is missing from the package.");

                // The hash covers the decompressed content of the entry, read as a stream.
                string actualSha = ComputeSha256Hex(entry);
                if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new StoreAppInstallStepException(
                        "verify-checksums",
                        $"Entry '{relativePath}' SHA-256 mismatch — expected {expectedSha}, got {actualSha}.");
                }
            }

            // Every payload file must be listed, since the signature covers the manifest alone.
            HashSet<string> listed = manifest.Checksum.Files.Keys.Select(k => k.Replace('\\', '/')).ToHashSet(StringComparer.Ordinal);
            // Directory entries and reserved names at the archive root are exempt; the same name
            // inside a folder, e.g. "x/init.xml", must be listed like any payload file.
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string fullName = entry.FullName.Replace('\\', '/');
                if (fullName.EndsWith('/') || (!fullName.Contains('/') && IsReservedEntryName(fullName))) continue;
                if (!listed.Contains(fullName))
                    throw new StoreAppInstallStepException("verify-checksums", $"Entry '{entry.FullName}' is not listed in checksum.files.");
            }
        }

        private static async Task ExtractPackageVersionAsync(
            string crpckPath,
            string stagingRoot,
            string installedName,
            string installedVersion,
            CancellationToken ct)
        {
            // Ancestors are checked before and after CreateDirectory, rejecting a link present
            // before creation as well as one present afterwards.
            string fullRoot = Path.GetFullPath(stagingRoot);
            RejectLinkedAncestors(fullRoot);
            Directory.CreateDirectory(fullRoot);
            RejectLinkedAncestors(fullRoot);
            // For example, with name "Foo" and version "1.2" the prefix is
            // "Applications/Foo/1.2/".
            string versionPrefix = $"Applications/{installedName}/{installedVersion}/";

            using ZipArchive archive = ZipFile.OpenRead(crpckPath);
            // The scan runs over all entries before anything is written, so such a package leaves
            // staging empty.
            if (archive.Entries.Any(entry => entry.FullName.Replace('\\', '/')
                .EndsWith("/.lorsalin/verified-install.json", StringComparison.OrdinalIgnoreCase)))
            {
                throw new StoreAppInstallStepException("extract", "The package attempts to supply installer-owned verified-install metadata.");
            }
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                string fullName = entry.FullName.Replace('\\', '/');
                // Directory entries are skipped; folders are created from each file's own path
                // below.
                if (fullName.EndsWith('/')) continue;
                // CRPCK root-level manifest entries are Store package metadata,
                // not instance payload.
                if (!fullName.Contains('/') && IsReservedEntryName(fullName)) continue;
                // Every other entry must lie under the selected version prefix, compared ignoring
                // case; an entry for any other application or version fails the whole extraction.
                if (!fullName.StartsWith(versionPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new StoreAppInstallStepException(
                        "extract",
                        $"ZIP entry '{entry.FullName}' is outside the selected application version.");
                }

                // Example: "Applications/Foo/1.2/bin/x.dll" gives "bin/x.dll", written to
                // {staging}/bin/x.dll, which becomes installedRoot/bin/x.dll after promotion.
                string relative = fullName[versionPrefix.Length..];
                if (relative.Length == 0) continue;
                // A ".." segment is rejected outright; the full-path check below also catches a
                // rooted remainder such as "/x" from a doubled slash.
                if (relative.Split('/').Any(s => s == ".."))
                {
                    throw new StoreAppInstallStepException(
                        "extract",
                        $"ZIP entry '{entry.FullName}' contains a '..' segment.");
                }

                string target = Path.GetFullPath(Path.Combine(fullRoot, relative));
                // Adding the separator stops a sibling such as "{staging}-x" from passing the
                // prefix test.
                if (!target.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new StoreAppInstallStepException(
                        "extract",
                        $"ZIP entry '{entry.FullName}' would extract outside the instance root.");
                }

                string? targetDir = Path.GetDirectoryName(target);
                // The parent chain is checked before and after creation, as for the staging root.
                RejectLinkedAncestors(targetDir!);
                Directory.CreateDirectory(targetDir!);
                RejectLinkedAncestors(targetDir!);
                // FileMode.Create replaces an existing file unless it is a reparse point; in a
                // fresh staging folder this only arises when two entries map to one target.
                if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new StoreAppInstallStepException(
                        "extract",
                        $"ZIP entry '{entry.FullName}' targets a link or reparse point.");
                }
                using Stream source = entry.Open();
                // Each entry is streamed to disk asynchronously instead of being loaded into
                // memory.
                await using FileStream dest = new FileStream(target, FileMode.Create, FileAccess.Write,
                    FileShare.None, bufferSize: 81920, useAsync: true);
                await source.CopyToAsync(dest, ct).ConfigureAwait(false);
            }
        }

        private static (string dirName, string version) ResolveInstalledAppDirectory(string crpckPath, string appName)
        {
            // Walk the archive once and pick up the Applications/{Name}/{Version}/* segments.
            // An entry whose name matches appName wins; otherwise the first one found is used.
            using ZipArchive archive = ZipFile.OpenRead(crpckPath);
            (string name, string version)? firstAppSlot = null;

            // Example: for entries "Applications/Core/2.0/a.dll" and
            // "Applications/Foo/1.2/app.xml", appName "foo" gives ("Foo", "1.2"), while appName
            // "Bar" falls back to the first, ("Core", "2.0").
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string[] parts = entry.FullName.Replace('\\', '/').Split('/');
                // Fewer than three segments, e.g. "Applications/Foo", carry no version; a
                // directory entry "Applications/Foo/" splits into three parts with an empty
                // version.
                if (parts.Length < 3) continue;
                if (!string.Equals(parts[0], "Applications", StringComparison.OrdinalIgnoreCase)) continue;
                (string name, string version) candidate = (parts[1], parts[2]);
                if (string.Equals(candidate.name, appName, StringComparison.OrdinalIgnoreCase)) return candidate;
                if (firstAppSlot is null) firstAppSlot = candidate;
            }

            // Fallback: appName with an unknown version; the caller supplies the version.
            return firstAppSlot ?? (appName, string.Empty);
        }

        // ─────────────────────────────────────────────────────────────────────
        // instance.json upsert + settings.xml + adjacent helpers
        // ─────────────────────────────────────────────────────────────────────

        internal static void UpsertInstanceJson(string instanceRoot, string appName, string installedDirName, string installedVersion, IProgress<string>? progress)
        {
            string versionDir = Path.Combine(instanceRoot, "Version");
            // The Version directory is created before the lock is taken.
            Directory.CreateDirectory(versionDir);
            string instanceJsonPath = Path.Combine(versionDir, "instance.json");

            // The static lock serializes the read-modify-write of instance.json among threads of
            // this process only.
            lock (InstanceRegistryLock)
            {
                RejectLinkedAncestors(versionDir);
                JsonObject root;
                if (File.Exists(instanceJsonPath))
                {
                    // An existing file that parses to something other than an object, e.g. an
                    // array, stops the install; malformed JSON throws from JsonNode.Parse without
                    // a step name.
                    root = JsonNode.Parse(File.ReadAllText(instanceJsonPath)) as JsonObject
                        ?? throw new StoreAppInstallStepException(
                            "instance-json",
                            instanceJsonPath + " did not parse as a JSON object.");
                }
                else
                {
                    root = new JsonObject { ["Hash"] = string.Empty, ["Solutions"] = new JsonArray(), ["Services"] = new JsonArray() };
                }

                // A missing or non-array Solutions value is replaced with an empty array, and the
                // replaced value is lost.
                if (root["Solutions"] is not JsonArray solutionsArray)
                {
                    solutionsArray = new JsonArray();
                    root["Solutions"] = solutionsArray;
                }

                // The timestamp has a literal Z suffix and second precision in UTC.
                string nowUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                // Entries match on SolutionName against the display name, ignoring case; the first
                // match is updated.
                JsonObject? existing = solutionsArray
                    .OfType<JsonObject>()
                    .FirstOrDefault(s => string.Equals(s["SolutionName"]?.GetValue<string>(), appName, StringComparison.OrdinalIgnoreCase));

                if (existing is not null)
                {
                    // Reinstalling the same version still copies it into PreviosVersion and issues
                    // a new PackageId.
                    existing["PreviosVersion"] = existing["Version"]?.GetValue<string>();
                    existing["Version"] = installedVersion;
                    existing["PackageId"] = Guid.NewGuid().ToString();
                    existing["LastUpdate"] = nowUtc;
                }
                else
                {
                    // SolutionId is read only for new entries; an existing entry keeps whatever it
                    // had.
                    Guid solutionId = TryReadSolutionIdFromAppXml(instanceRoot, installedDirName, installedVersion);
                    if (solutionId == Guid.Empty && progress is not null)
                    {
                        progress.Report($"[{appName}] Warning: SolutionId not found in extracted app.xml — writing Guid.Empty.");
                    }
                    solutionsArray.Add(new JsonObject
                    {
                        ["SolutionName"] = appName,
                        ["OrganizationId"] = Guid.Empty.ToString(),
                        ["SolutionId"] = solutionId.ToString(),
                        ["PackageId"] = Guid.NewGuid().ToString(),
                        ["PreviosVersion"] = null,
                        ["Version"] = installedVersion,
                        ["LastUpdate"] = nowUtc,
                    });
                }

                // The write replaces the whole file, indented, through AtomicWriteUtf8.
                AtomicWriteUtf8(instanceJsonPath, root.ToJsonString(s_jsonWriteOpts));
            }
        }

        private static void AtomicWriteUtf8(string path, string content)
        {
            // The temp file sits in the same directory, so the final File.Move is a rename over
            // the target.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails if the temp name already exists; the writer uses UTF-8 without a
                // byte-order mark.
                using (FileStream fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, bufferSize: 8192, options: FileOptions.WriteThrough))
                using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    sw.Write(content);
                    sw.Flush();
                    // The data is flushed to disk before the rename, so the new name never points
                    // at unwritten content.
                    fs.Flush(flushToDisk: true);
                }
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only cleans up
                // after a failure.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        private static void RejectLinkedAncestors(string path)
        {
            // Walks from the full path up through every parent to the filesystem root; levels that
            // do not exist yet are skipped, and any existing one with the ReparsePoint attribute
            // throws.
            DirectoryInfo? current = new DirectoryInfo(Path.GetFullPath(path));
            while (current is not null)
            {
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new StoreAppInstallStepException("instance-json",
                        "Version/instance.json cannot be written through a link or reparse point.");
                }
                current = current.Parent;
            }
        }

        // Source for SolutionId in instance.json: Applications/{App.Name}/{Version}/app.xml has a <SolutionId>{guid}</SolutionId> element.
        // Missing or malformed XML returns Guid.Empty so the caller can log it without throwing.
        private static Guid TryReadSolutionIdFromAppXml(string instanceRoot, string appDirName, string version)
        {
            try
            {
                // The path is the promoted location, so app.xml is found only after staging has
                // been moved to installedRoot.
                string appXmlPath = Path.Combine(instanceRoot, "Applications", appDirName, version, "app.xml");
                if (!File.Exists(appXmlPath)) return Guid.Empty;

                XDocument doc = XDocument.Load(appXmlPath);
                // The first element named SolutionId anywhere in the document, in any namespace,
                // is used.
                XElement? solutionIdElement = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "SolutionId");
                if (solutionIdElement is null) return Guid.Empty;

                // Whitespace around the value is trimmed; an unparsable value gives Guid.Empty
                // like a missing one.
                return Guid.TryParse(solutionIdElement.Value?.Trim(), out Guid id) ? id : Guid.Empty;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Registers the app in Sites/localhost/settings.xml: when no ApplicationItem with
        /// the app's name exists under the Applications element, one is appended using the
        /// document's Lorsalin XML namespace.
        /// </summary>
        internal static void EnsureSettingsXmlApplicationItem(string instanceRoot, string appName, IProgress<string>? progress)
        {
            string settingsPath = Path.Combine(instanceRoot, "Sites", "localhost", "settings.xml");
            // A missing settings file is only a warning; the install still counts as successful.
            if (!File.Exists(settingsPath))
            {
                if (progress is not null)
                {
                    progress.Report($"[{appName}] Warning: {settingsPath} not found — skipping ApplicationItem registration.");
                }
                return;
            }

            XDocument doc;
            try
            {
                // Whitespace is preserved here and saved without reformatting, so the file's
                // existing layout survives the edit.
                doc = XDocument.Load(settingsPath, LoadOptions.PreserveWhitespace);
            }
            catch (Exception ex)
            {
                throw new StoreAppInstallStepException("settings-xml",
                    "Failed to parse " + settingsPath + ": " + ex.Message);
            }

            // Only direct children of the root named Applications, in any namespace, are
            // considered.
            XElement applicationsRoot = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Applications")
                ?? throw new StoreAppInstallStepException("settings-xml", settingsPath + " has no <Applications> element.");

            // Any child of Applications with a Name child whose trimmed text equals appName,
            // ignoring case, counts as registered, so repeated runs add nothing.
            bool exists = applicationsRoot.Elements().Any(item => item.Elements().Any(c => c.Name.LocalName == "Name" && string.Equals(c.Value.Trim(), appName, StringComparison.OrdinalIgnoreCase)));
            if (exists) return;

            // The new item uses the namespace bound to the document's prefix, with a fixed
            // namespace name as fallback when the root declares none.
            XNamespace cr = doc.Root!.GetNamespaceOfPrefix("Lorsalin") ?? XNamespace.Get("1.0.0");
            XElement newItem = XElement.Parse($@"<Lorsalin:Object Assembly=""Lorsalin.Application.Base"" Type=""Lorsalin.Application.Base.VirtualSites.ApplicationItem"" xmlns:Lorsalin=""{cr.NamespaceName}"">
			<Name Assembly=""mscorlib"" Type=""System.String""></Name>
			<IsDefault Assembly=""mscorlib"" Type=""System.Boolean"">False</IsDefault>
			<Level Assembly=""Lorsalin.Application.Base"" Type=""Lorsalin.Application.Base.VirtualSites.ApplicationItem+Levels"">LOW</Level>
			<Libraries>
				<Lorsalin:Object Assembly=""Lorsalin.Application.Base"" Type=""Lorsalin.Application.Base.VirtualSites.AppLibrary"">
					<IsDenied Assembly=""mscorlib"" Type=""System.Boolean"">False</IsDenied>
					<Items />
				</Lorsalin:Object>
			</Libraries>
		</Lorsalin:Object>", LoadOptions.PreserveWhitespace);

            // Set the app name and drop the local namespace declaration so the inserted
            // element inherits the prefix from the document.
            newItem.Elements().First(e => e.Name.LocalName == "Name").Value = appName;
            // Removing the local xmlns:Lorsalin declaration leaves the elements in the same
            // namespace, which then serializes through the document's own prefix.
            newItem.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();

            // The new item goes after the last existing element with a newline and two tabs before
            // it; into an empty Applications element it also gets a trailing newline and tab so
            // the end tag stays on its own line.
            XElement? lastExisting = applicationsRoot.Elements().LastOrDefault();
            if (lastExisting is not null)
            {
                lastExisting.AddAfterSelf(new XText("\n\t\t"), newItem);
            }
            else
            {
                applicationsRoot.Add(new XText("\n\t\t"),
                                     newItem,
                                     new XText("\n\t"));
            }

            // DisableFormatting writes the preserved and inserted whitespace exactly as it stands.
            doc.Save(settingsPath, SaveOptions.DisableFormatting);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Misc helpers
        // ─────────────────────────────────────────────────────────────────────

        private static T? TryDeserialize<T>(string json) where T : class
        {
            // Only JsonException maps to null; a JSON literal null also yields null, and other
            // exception types propagate.
            try
            {
                return JsonSerializer.Deserialize<T>(json, s_jsonOpts);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Matched ignoring case; both package loops apply them to root-level names only, while the
        /// checksum loop skips matching keys.
        /// </summary>
        private static readonly string[] ReservedRootEntries =
        {
            "manifest.json", "manifest.sig", "manifest.sig.store",
            "manifest.developer.sig", "manifest.developer.pub", "init.xml",
        };

        /// <summary>
        /// Case-insensitive reads let camelCase Store JSON fill the PascalCase DTOs; type metadata
        /// comes from SetupJsonContext.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            TypeInfoResolver = SetupJsonContext.Default,
        };
        private static readonly JsonSerializerOptions s_jsonWriteOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = SetupJsonContext.Default,
        };
        /// <summary>
        /// Both locks are static and shared by every installer instance in the process; within this
        /// class promotion takes InstallPromotionLock and its callback then takes
        /// InstanceRegistryLock, always in that order.
        /// </summary>
        private static readonly object InstanceRegistryLock = new object();
        private static readonly object InstallPromotionLock = new object();

        internal sealed class Envelope<T>
        {
            public bool Success { get; set; }
            /// <summary>
            /// Data holds the payload; Message supplies the text appended to failed install-request
            /// errors.
            /// </summary>
            public T? Data { get; set; }
            public string? Message { get; set; }
        }

        /// <summary>
        /// Parsed by GET /api/instance/baseapps (Apps[] + StorePackagePublicKeyBase64).
        /// </summary>
        internal sealed class BaseAppsResponse
        {
            public List<BaseAppDto>? Apps { get; set; }
            public string? StorePackagePublicKeyBase64 { get; set; }
        }

        internal sealed class BaseAppDto
        {
            public string? Name { get; set; }
            public string? AppKey { get; set; }
            /// <summary>
            /// LatestVersion is sent with the install request and fills in a version the package
            /// layout does not reveal.
            /// </summary>
            public string? LatestVersion { get; set; }
        }

        /// <summary>
        /// Parsed by POST /api/instance/install (requires Authorization: Bearer {instanceJwt}).
        /// </summary>
        internal sealed class InstallGrantDto
        {
            public string? DownloadUrl { get; set; }
            public string? ManifestSha256 { get; set; }
            public string? LicenseJwt { get; set; }
        }

        /// <summary>Body shape for POST /api/instance/install.</summary>
        internal sealed class InstallRequestDto
        {
            /// <summary>
            /// The attributes pin the PascalCase property names in the request body.
            /// </summary>
            [JsonPropertyName("InstanceId")] public string InstanceId { get; set; } = string.Empty;
            [JsonPropertyName("AppId")] public string AppId { get; set; } = string.Empty;
        }

        internal sealed class InstallRequestWithVersionDto
        {
            [JsonPropertyName("InstanceId")] public string InstanceId { get; set; } = string.Empty;
            [JsonPropertyName("AppId")] public string AppId { get; set; } = string.Empty;
            [JsonPropertyName("Version")] public string Version { get; set; } = string.Empty;
        }

        /// <summary>Parsed from manifest.json at the root of a CRPCK.</summary>
        internal sealed class CrpckManifestDto
        {
            public ChecksumDto? Checksum { get; set; }
        }

        internal sealed class ChecksumDto
        {
            /// <summary>
            /// Maps an archive entry path to its expected SHA-256 hex; keys may use either slash
            /// direction.
            /// </summary>
            public Dictionary<string, string>? Files { get; set; }
        }

        private sealed class StoreAppInstallStepException : Exception
        {
            /// <summary>
            /// The step name shows up in InstallAsync's error text, e.g. "failed at step
            /// 'extract'".
            /// </summary>
            public string Step { get; }

            public StoreAppInstallStepException(string step, string message)
                : base(message)
            {
                Step = step;
            }
        }

        // Atomic promotion of a fully prepared and verified immutable version. On
        // failure the new version is quarantined and the previous one, if any, is
        // moved back into place.
        internal static void PromoteStagedVersion(string stagingRoot, string installedRoot, Action commitRegistry)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
            ArgumentException.ThrowIfNullOrWhiteSpace(installedRoot);
            ArgumentNullException.ThrowIfNull(commitRegistry);

            lock (InstallPromotionLock)
            {
                string rollbackRoot = installedRoot + ".rollback." + Guid.NewGuid().ToString("N");
                // hadPrevious is captured before any move so the catch block knows whether a
                // rollback folder should exist.
                bool hadPrevious = Directory.Exists(installedRoot);
                bool newVersionActive = false;
                try
                {
                    // Links anywhere above the version folder are rejected before any directory
                    // moves.
                    RejectLinkedAncestors(Path.GetDirectoryName(Path.GetFullPath(installedRoot))!);
                    // Example: Foo/1.2 becomes Foo/1.2.rollback.{guid} and
                    // Foo/1.2.installing.{guid} becomes Foo/1.2; on success the rollback folder
                    // stays on disk.
                    if (hadPrevious) Directory.Move(installedRoot, rollbackRoot);
                    Directory.Move(stagingRoot, installedRoot);
                    newVersionActive = true;
                    commitRegistry();
                }
                catch
                {
                    // If the registry callback throws, the new version is moved aside to
                    // .failed.{guid} so the previous version can return to its name.
                    if (newVersionActive && Directory.Exists(installedRoot))
                    {
                        Directory.Move(installedRoot, installedRoot + ".failed." + Guid.NewGuid().ToString("N"));
                    }
                    // The old version is restored only when the target name is vacant, which also
                    // covers a failure of the first move.
                    if (hadPrevious && Directory.Exists(rollbackRoot) && !Directory.Exists(installedRoot))
                    {
                        Directory.Move(rollbackRoot, installedRoot);
                    }
                    throw;
                }
            }
        }

        private static void QuarantineDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    // The folder is renamed rather than deleted, and any error is swallowed.
                    Directory.Move(path, path + ".failed." + Guid.NewGuid().ToString("N"));
                }
            }
            catch
            {
                // Preserve the original installation failure as the primary result.
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Package root entries that are deliberately absent from the manifest's checksum
        /// table: the table itself, the signatures over it, and init.xml.
        /// </summary>
        private static bool IsReservedEntryName(string name) =>
            ReservedRootEntries.Any(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// entry.Length is the uncompressed size and serves as the stream's initial capacity.
        /// </summary>
        private static byte[] ReadEntryToEnd(ZipArchiveEntry entry)
        {
            using Stream stream = entry.Open();
            using MemoryStream ms = new MemoryStream((int)entry.Length);
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        private static byte[] ReadRequiredEntry(ZipArchive archive, string entryPath)
        {
            // A missing entry is reported with the verify-signature step name for every caller.
            ZipArchiveEntry entry = archive.GetEntry(entryPath) ??
                                     throw new StoreAppInstallStepException(
                                         "verify-signature",
                                         $"Required package entry '{entryPath}' is missing.");
            return ReadEntryToEnd(entry);
        }

        private static string ComputeSha256Hex(ZipArchiveEntry entry)
        {
            using Stream stream = entry.Open();
            byte[] hash = SHA256.HashData(stream);
            // Lowercase hex, e.g. "ab12…"; the comparisons above ignore case anyway.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string ComputeFileSha256Hex(string path)
        {
            using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // FileShare.Read lets other readers open the package while it is hashed.
            byte[] hash = SHA256.HashData(stream);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static string SanitizeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            // Each invalid character becomes '_'; the set comes from the current platform.
            foreach (char c in name) sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            // An empty name falls back to "app".
            return sb.Length > 0 ? sb.ToString() : "app";
        }
    }
}
