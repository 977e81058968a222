/*
 * Downloads one server-built ZIP per requested category, checks each archive's store signature
 * before extraction, unpacks it into a timestamped staging folder under the install root, and
 * validates every manifest, requiring all categories to report one version. The Framework category
 * is deployed into the instance's Current pools after package acquisition and two consistency
 * checks. The service and Web categories go through InstallLayoutRouter, which returns pool
 * placements and appends undo steps to a rollback list shared with the Framework step. Once every
 * category has deployed, RunAsync writes the pool ledger and three version state files, prunes old
 * backups and reports where each category's binaries landed. Any exception replays the collected
 * undo steps newest first, deletes the staging folder and rethrows.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Setup.Core.Errors;
using Setup.Core.Serialization;
using Setup.Core.Zip;
using Setup.Crypto;
using Lorsalin.Common.InstanceLayout;

namespace Setup.Core.Install;

/// <summary>
/// Installs the server-built framework release.
///
/// Pipeline: download verified ZIP → unpack → deploy per category → persist state →
/// prune backups → report. Deploy steps append to a rollback list so a fault mid-deploy
/// can undo itself.
/// </summary>
public sealed class FrameworkInstaller
{
    /// <summary>
    /// Shared with the downloader and handed to feed acquisition for missing packages; nothing in
    /// this class disposes it, so the caller keeps ownership of its lifetime.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Built once per installer from the same client and token, so every RunAsync call downloads
    /// with the credentials given at construction.
    /// </summary>
    private readonly FrameworkDownloader _downloader;

    /// <summary>
    /// Source of the signer public key for the manifest signature check. When it yields a
    /// usable key it wins over <see cref="FrameworkInstallOptions.SignerPublicKey"/>. With no
    /// provider AND no options key the check is skipped and the skip is reported.
    /// </summary>
    private readonly ISignerKeyProvider? _signerKeyProvider;

    /// <summary>
    /// How many historical backups to keep under the install root. Pruning runs only after
    /// every category has deployed successfully. Default 3.
    /// </summary>
    public int BackupRetentionCount { get; set; } = 3;

    /// <summary>
    /// Appended to every refusal message: a refused install may still have left diagnostic
    /// and state files under the install root.
    /// </summary>
    internal const string RefusedInstallScopeNotice =
        "The install body was refused before any binary or registration was "
        + "written, but this run may already have left diagnostic and state files "
        + "(Setup/instance-*.json, Logs/) under the install root, so retry with a "
        + "DIFFERENT --install-dir rather than reusing this one.";

    /// <summary>
    /// Creates the framework installer. The Bearer token is handed to the
    /// <see cref="FrameworkDownloader"/>; an empty token means anonymous access.
    /// </summary>
    public FrameworkInstaller(
        HttpClient http,
        ISignerKeyProvider? signerKeyProvider = null,
        string bearerToken = "")
    {
        // A null client fails fast here, before any other field is set.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // A null token is normalised to the empty string, so the downloader is never handed null.
        _downloader = new FrameworkDownloader(http, bearerToken ?? string.Empty);
        _signerKeyProvider = signerKeyProvider;
    }

    /// <summary>Installs the SAME server-built ZIP into all selected Setup JSON categories.</summary>
    public async Task<FrameworkInstallResult> RunAsync(
        FrameworkInstallOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Both argument checks run before any directory is created, so rejected options leave
        // nothing on disk.
        if (string.IsNullOrWhiteSpace(options.InstallPath))
        {
            throw new ArgumentException("InstallPath is required.", nameof(options));
        }

        if (options.InstallCategories.Count == 0)
        {
            throw new ArgumentException("At least one install category is required.", nameof(options));
        }

        // A null, empty or whitespace instance name falls back to "Default", which then names the
        // instance folder below.
        var instanceName = string.IsNullOrWhiteSpace(options.InstanceName)
            ? "Default"
            : options.InstanceName;

        // ---------------------------------------------------------------- paths
        var tempRoot = Path.Combine(Path.GetTempPath(), "lorsalin-setup", "framework");
        // The download area lives under the OS temp folder and is shared by every run, while
        // unpacking happens under the install root itself.
        Directory.CreateDirectory(tempRoot);
        Directory.CreateDirectory(options.InstallPath);
        // Seventeen UTC digits down to milliseconds, so staging folders of separate runs get
        // distinct names.
        var ts = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        // The staging folder sits directly under the install root and is deleted on both the
        // success and the failure path.
        var unpackRoot = Path.Combine(options.InstallPath, ".staging-" + ts);
        Directory.CreateDirectory(unpackRoot);
        // Example: InstallPath C:\X with the default instance gives
        // C:\X\Apps\Instance\Default\Version\Current, with Dlls and Nugets beneath it.
        var instanceRoot = Path.Combine(options.InstallPath, "Apps", "Instance", instanceName);
        var versionRoot = Path.Combine(instanceRoot, "Version");
        var currentRoot = Path.Combine(versionRoot, "Current");
        var dllsRoot = Path.Combine(currentRoot, "Dlls");
        var nugetsRoot = Path.Combine(currentRoot, "Nugets");
        var appSvcRoot = Path.Combine(options.InstallPath, "Services", "Application Service");
        var wfSvcRoot = Path.Combine(options.InstallPath, "Services", "Workflow Service");
        var webRoot = Path.Combine(options.InstallPath, "Web");

        // Read before anything is written, so the marker written at the end can record what this
        // run replaced; null means no readable marker.
        var previousVersion = ReadCurrentVersion(versionRoot);
        // Each deploy step that changes the install root appends an undo action here; the outer
        // catch replays them in reverse order.
        var rollback = new List<Action>();

        try
        {
            // ---------------------------------------------------------------- download & verify
            progress?.Report($"Downloading framework packages ({options.InstallCategories.Count} categories)");
            // Keyed by category; the loop below discards the DTO and uses only the local ZIP path.
            Dictionary<FrameworkCategoryKind, (FrameworkReleaseDto Dto, string ZipPath)> downloads;
            try
            {
                downloads = await _downloader.DownloadAllAsync(
                    options.StoreBaseUrl,
                    options.StoreApiPath,
                    options.InstallCategories,
                    tempRoot,
                    ct).ConfigureAwait(false);
            }
            // Named install aborts and a cancel propagate as themselves; any other download
            // fault is wrapped so it is reported as a download failure.
            catch (InstallationAbortedException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, so the cause survives the
                // wrapping.
                throw new InstallationAbortedException(
                    SetupErrorCode.ManifestInvalid,
                    "Framework download orchestration failed: " + ex.Message,
                    ex);
            }

            // Only a key of exactly 32 bytes counts; null or any other length is treated as no key
            // at all.
            var signerKey = options.SignerPublicKey is { Length: 32 } ? options.SignerPublicKey : null;

            // An injected provider wins outright when it yields a usable key — the options
            // value stays as the fallback for callers supplying one explicitly.
            if (_signerKeyProvider is not null)
            {
                try
                {
                    // Example: options hold 32 bytes and the provider returns an empty array, so
                    // the options key stays and no warning is printed; without an options key the
                    // same provider result prints the skip warning.
                    var providerKey = await _signerKeyProvider.GetPublicKeyAsync(ct).ConfigureAwait(false);
                    if (providerKey is { Length: 32 })
                    {
                        signerKey = providerKey;
                    }
                    else if (signerKey is null)
                    {
                        progress?.Report("[warn] signature verification skipped, reason: no key — the signer key provider returned nothing usable and no key was supplied in options. The legacy Ed25519 manifest check will not run.");
                    }
                }
                catch (Exception ex)
                {
                    // A throwing provider does not abort the install: signerKey keeps whatever the
                    // options supplied, possibly null, and no separate skip warning follows.
                    progress?.Report("[warn] Framework signer key provider threw, falling back to options: " + ex.Message);
                }
            }
            else if (signerKey is null)
            {
                progress?.Report("[warn] signature verification skipped, reason: no key — no ISignerKeyProvider was wired into this installer and FrameworkInstallOptions.SignerPublicKey is empty, so the legacy Ed25519 manifest check cannot run for any category.");
            }

            var manifests = new Dictionary<FrameworkCategoryKind, FrameworkPackageManifest>();
            var extractedRoots = new Dictionary<FrameworkCategoryKind, string>();
            // Every category is verified, unpacked and validated here before any deploy starts, so
            // a bad manifest in any category stops the run before a single deploy step.
            foreach (var (category, (_, zipPath)) in downloads)
            {
                progress?.Report($"Verifying framework package signature: {category}");
                // A false result only suppresses the success line; this method does not itself
                // stop on it.
                if (FrameworkManifestValidator.VerifyStorePackageSignaturePreExtract(
                        zipPath,
                        options.StorePublicKeyBase64,
                        category.ToString(),
                        progress: msg => progress?.Report(msg)))
                {
                    progress?.Report($"Signature verified (ECDSA P-256) before extract: {category}");
                }

                var unpackDir = Path.Combine(unpackRoot, category + "-unpack");
                progress?.Report($"Unpacking framework package: {category}");
                Directory.CreateDirectory(unpackDir);
                // overwrite: true lets extraction replace files already present in the category's
                // unpack folder.
                Extractor.ExtractZip(zipPath, unpackDir, overwrite: true);
                // Recorded only after extraction succeeds, so the deploy loop sees exactly the
                // categories that were unpacked.
                extractedRoots[category] = unpackDir;
                var manifestPath = Path.Combine(unpackDir, "manifest.json");
                progress?.Report($"Verifying framework manifest: {category}");
                // The validator gets the minimum version and the signer key chosen above, which
                // may be null.
                manifests[category] = FrameworkManifestValidator.LoadAndValidate(
                    manifestPath,
                    options.MinimumVersion,
                    signerKey,
                    progress: msg => progress?.Report(msg));
            }

            // Versions are compared case-insensitively. Example: Framework=2.1.0 and Web=2.1.0
            // give one distinct value and continue; Framework=2.1.0 and Web=2.2.0 give two and
            // abort with "Framework=2.1.0, Web=2.2.0".
            var packageVersions = manifests.Values.Select(m => m.Version).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (packageVersions.Count != 1)
            {
                var pairs = string.Join(", ", manifests.Select(kv => $"{kv.Key}={kv.Value.Version}"));
                throw new InstallationAbortedException(
                    SetupErrorCode.ManifestInvalid,
                    "Framework packages report inconsistent versions: " + pairs);
            }

            var resolvedVersion = packageVersions[0];
            var frameworkVersionDir = Path.Combine(currentRoot, "Framework", resolvedVersion);
            // An existing Current/Framework/{version} folder means this version is already
            // present; without OverwriteExisting the run stops and the catch removes the staging
            // folder.
            if (Directory.Exists(frameworkVersionDir))
            {
                if (options.OverwriteExisting)
                {
                    progress?.Report($"Removing existing framework {resolvedVersion} for reinstall");
                    Directory.Delete(frameworkVersionDir, recursive: true);
                }
                else
                {
                    throw new FrameworkAlreadyInstalledException(resolvedVersion, frameworkVersionDir);
                }
            }

            // ---------------------------------------------------------------- deploy
            // The legacy Version/Framework tree is no longer written. A pre-existing one is
            // left untouched and only reported.
            var legacyFrameworkRoot = Path.Combine(versionRoot, "Framework");
            if (Directory.Exists(legacyFrameworkRoot))
            {
                progress?.Report(
                    "[warn] Legacy framework pool found at '" + legacyFrameworkRoot + "'. Since 2026-08-13 the installer writes Version/Current/Nugets/NugetLibs/{PackageId}/{Version} and NO host reads the legacy path any more. It has been left untouched (nothing was migrated or deleted); review it against Version/Current/pool-manifest.json before removing it by hand.");
            }

            // Created up front so the backup copy at the Framework step and the later copies find
            // the pool roots even on a first install.
            Directory.CreateDirectory(versionRoot);
            Directory.CreateDirectory(currentRoot);
            Directory.CreateDirectory(dllsRoot);
            Directory.CreateDirectory(nugetsRoot);

            // Collects where the service and Web deploys placed files; the Framework case adds
            // none, and the list feeds the ledger written after the loop.
            var placements = new List<PoolPlacement>();

            // extractedRoots has the same keys as manifests, so manifests[category] below always
            // resolves.
            foreach (var (category, unpackDir) in extractedRoots)
            {
                // A manifest.payloadLayout that declares entries is materialised from the
                // packages it routes, acquired through the feed first; otherwise the payload
                // is materialised from whatever the archive itself carries.
                var manifestPath = Path.Combine(unpackDir, "manifest.json");
                // A null result means the manifest declares no layout, a case the refusal message
                // further down tells apart from a layout that produced nothing.
                var payloadLayout = FrameworkPayloadMaterializer.ReadPayloadLayout(manifestPath, msg => progress?.Report(msg));
                if (payloadLayout is { Entries.Count: > 0 })
                {
                    var packageDir = Path.Combine(unpackDir, "NuGetPackages");
                    // Only packages routed by layout entries are fetched, resolved first against
                    // manifest.packages[], so an unknown id/version aborts before any download.
                    await FrameworkFeedAcquisition.EnsurePackagesPresentAsync(
                        _http,
                        packageDir,
                        ResolveLayoutPackages(manifests[category], payloadLayout),
                        options.FeedBaseUrl,
                        options.AnonymousFeedBaseUrl,
                        options.FeedApiKey,
                        progress,
                        ct).ConfigureAwait(false);
                    FrameworkPayloadMaterializer.Materialize(
                        packageDir,
                        Path.Combine(unpackDir, "Binaries"),
                        payloadLayout,
                        msg => progress?.Report(msg));
                }
                else
                {
                    // Reached with a null layout or one with no entries; the same NuGetPackages
                    // and Binaries folders are used as in the branch above.
                    FrameworkPayloadMaterializer.Materialize(
                        Path.Combine(unpackDir, "NuGetPackages"),
                        Path.Combine(unpackDir, "Binaries"),
                        payloadLayout,
                        msg => progress?.Report(msg));
                }
                // The resolved folder may be the unpack folder itself, which the guard below
                // checks for.
                var binariesDir = InstancePoolRouter.ResolveBinariesDir(unpackDir);

                // GUARD RAIL: a non-Framework category whose resolved binaries are the staging
                // root ITSELF has no payload to deploy.
                if (category != FrameworkCategoryKind.Framework)
                {
                    // Both paths are made absolute, stripped of a trailing separator and compared
                    // case-insensitively, so C:\S\Web-unpack\ and c:\s\web-unpack count as the
                    // same folder.
                    var unpackDirFull = Path.GetFullPath(unpackDir).TrimEnd(Path.DirectorySeparatorChar);
                    if (string.Equals(Path.GetFullPath(binariesDir).TrimEnd(Path.DirectorySeparatorChar), unpackDirFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InstallationAbortedException(
                            SetupErrorCode.ManifestInvalid,
                            $"Category '{category}' has no Binaries/ directory and none was produced from " +
                            "manifest.payloadLayout, so there is nothing to deploy. Continuing would copy the " +
                            "package metadata into the service directory and report a successful install of a " +
                            "host that owns no assemblies — the failure would surface later as a service that " +
                            "starts and immediately cannot resolve a type. " +
                            (payloadLayout == null
                                ? "This release declares no payloadLayout at all: it was produced by a tool older than the recipe format, and its binaries were expected inside the archive."
                                : $"This release declares {payloadLayout.Entries.Count} payloadLayout entr(ies), so " +
                                  "materialisation ran but wrote nothing — check the entries' target paths.") +
                            " " + RefusedInstallScopeNotice);
                    }
                }

                progress?.Report($"Deploying: {category}");

                switch (category)
                {
                    case FrameworkCategoryKind.Framework:
                        // FAIL CLOSED: a release manifest that names no embedded packages gives this
                        // installer nothing to ship.
                        var frameworkManifest = manifests[category];
                        if (frameworkManifest.Packages.Count == 0)
                        {
                            throw new InstallationAbortedException(
                                SetupErrorCode.ManifestInvalid,
                                "Framework package does not declare embedded NuGet packages.");
                        }

                        var frameworkPackageDir = Path.Combine(unpackDir, "NuGetPackages");
                        // Missing .nupkg files named in manifest.packages[] are fetched into
                        // NuGetPackages with the feed settings, before the coverage check reads
                        // that folder.
                        await FrameworkFeedAcquisition.EnsurePackagesPresentAsync(
                            _http,
                            frameworkPackageDir,
                            frameworkManifest.Packages,
                            options.FeedBaseUrl,
                            options.AnonymousFeedBaseUrl,
                            options.FeedApiKey,
                            progress,
                            ct).ConfigureAwait(false);
                        // Runs before anything under Current is touched, so an inconsistent
                        // payload refuses the install with only the staging folder to discard.
                        VerifyPlatformAssemblyCoverage(frameworkPackageDir, binariesDir, resolvedVersion, progress);

                        // The Current pools are copied aside into the staging root first and moved back by
                        // the rollback, so a later category's failure leaves them as the version marker names them.
                        var poolsBackup = Path.Combine(unpackRoot, "Current-backup");
                        InstancePoolRouter.CopyTreeOverwrite(currentRoot, poolsBackup);
                        // Registered only after the copy succeeds. On undo the modified Current is
                        // moved into the staging root under a "-failed" suffix and the backup
                        // moved back into place; both end up under unpackRoot, which the catch
                        // deletes afterwards.
                        rollback.Add(() =>
                        {
                            Directory.Move(currentRoot, poolsBackup + "-failed");
                            Directory.Move(poolsBackup, currentRoot);
                        });

                        // Reads from the same NuGetPackages folder the coverage check just
                        // compared, and writes into the Nugets pool.
                        FrameworkNuGetPayloadInstaller.Install(
                            frameworkPackageDir,
                            nugetsRoot,
                            frameworkManifest.Packages,
                            progress,
                            cleanDirectories: true);

                        FrameworkNuGetPayloadInstaller.InstallSharedPayload(
                            binariesDir,
                            nugetsRoot);
                        // Runs after the pools have changed; a refusal here still fires the pools
                        // rollback registered above.
                        ResolveForeignClosureChannel(binariesDir, frameworkManifest.Packages, progress);
                        break;

                    case FrameworkCategoryKind.ApplicationService:
                        // Each service or Web deploy appends its own undo steps to the shared
                        // rollback list and returns its placements; the three cases differ only in
                        // the target root.
                        placements.AddRange(InstallLayoutRouter.DeployServiceOrWebDir(
                            binariesDir, appSvcRoot, options.InstallPath, category.ToString(),
                            resolvedVersion, rollback, progress));
                        break;

                    case FrameworkCategoryKind.WorkflowService:
                        placements.AddRange(InstallLayoutRouter.DeployServiceOrWebDir(
                            binariesDir, wfSvcRoot, options.InstallPath, category.ToString(),
                            resolvedVersion, rollback, progress));
                        break;

                    case FrameworkCategoryKind.Web:
                        placements.AddRange(InstallLayoutRouter.DeployServiceOrWebDir(
                            binariesDir, webRoot, options.InstallPath, category.ToString(),
                            resolvedVersion, rollback, progress));
                        break;
                }
            }

            // ---------------------------------------------------------------- persist state
            try
            {
                // Example: a run that installs only the Framework category writes the ledger from
                // an empty placements list.
                InstancePoolRouter.WriteLedger(currentRoot, placements,
                    log: msg => progress?.Report(msg));
            }
            catch (Exception ex)
            {
                // The ledger is metadata, not the install's success condition.
                progress?.Report($"[warn] Pool ledger could not be written: {ex.Message}");
            }

            // Three state files follow: Framework.Version in instance.json, the bare version in
            // active-framework.txt, and the JSON marker that the next run's ReadCurrentVersion
            // reads back as its previous version.
            WriteInstanceFrameworkVersion(versionRoot, resolvedVersion);
            File.WriteAllText(Path.Combine(versionRoot, "active-framework.txt"), resolvedVersion);
            // Categories lists the validated category names, e.g. ["Framework","Web"], and
            // PreviousVersion chains this run to the one it replaced.
            File.WriteAllText(
                Path.Combine(versionRoot, "framework.version"),
                JsonSerializer.Serialize(new FrameworkVersionMarker
                {
                    Version = resolvedVersion,
                    InstalledAt = DateTimeOffset.UtcNow,
                    Categories = manifests.Keys.Select(k => k.ToString()).ToArray(),
                    PreviousVersion = previousVersion,
                    InstanceName = instanceName,
                },
                SetupJsonOptions.Indented));

            // Example: a marker holding 2.0.0 and a resolved 2.1.0 report "Framework updated:
            // 2.0.0 → 2.1.0"; with no readable marker the install wording is used.
            progress?.Report(previousVersion == null
                ? $"Framework installed: {resolvedVersion}"
                : $"Framework updated: {previousVersion} → {resolvedVersion}");

            // ---------------------------------------------------------------- backups + report
            // Prune only after every category has deployed.
            try { InstallBackupPruner.Prune(options.InstallPath, BackupRetentionCount); }
            catch (Exception pruneEx) { Console.Error.WriteLine($"[FrameworkInstaller] backup prune failed: {pruneEx.Message}"); }

            // Where each installed category's binaries now live.
            var installedRoots = new Dictionary<FrameworkCategoryKind, string>();
            // Framework binaries are reported under Nugets/NugetLibs and the other categories at
            // their target roots; categories not requested are absent from the result.
            if (manifests.ContainsKey(FrameworkCategoryKind.Framework))
                installedRoots[FrameworkCategoryKind.Framework] = Path.Combine(nugetsRoot, "NugetLibs");
            if (manifests.ContainsKey(FrameworkCategoryKind.ApplicationService))
                installedRoots[FrameworkCategoryKind.ApplicationService] = appSvcRoot;
            if (manifests.ContainsKey(FrameworkCategoryKind.WorkflowService))
                installedRoots[FrameworkCategoryKind.WorkflowService] = wfSvcRoot;
            if (manifests.ContainsKey(FrameworkCategoryKind.Web))
                installedRoots[FrameworkCategoryKind.Web] = webRoot;

            // The staging folder is removed on the success path as well as in the catch below.
            InstallSwapHelper.TryDeleteDirectory(unpackRoot);
            return new FrameworkInstallResult
            {
                Success = true,
                Version = resolvedVersion,
                ExtractedRoots = installedRoots,
            };
        }
        catch
        {
            // Undo runs newest first, so the last deploy is reverted before the ones it built on.
            // A failing step is logged to standard error and the remaining steps still run.
            for (var i = rollback.Count - 1; i >= 0; i--)
            {
                try { rollback[i](); }
                catch (Exception rbEx) { Console.Error.WriteLine($"[FrameworkInstaller] rollback step failed: {rbEx.Message}"); }
            }

            InstallSwapHelper.TryDeleteDirectory(unpackRoot);
            // The original exception, cancellation included, reaches the caller unchanged after
            // cleanup.
            throw;
        }
    }

    /// <summary>
    /// Requires the platform-owned assemblies in the flat <paramref name="binariesDir"/> listing
    /// and those carried by the embedded NuGet packages (their selected target framework) to be
    /// the same set. A payload with no flat platform-owned assemblies, or no packages, is not
    /// compared.
    /// </summary>
    internal static void VerifyPlatformAssemblyCoverage(
        string packageSourceDir, string binariesDir, string version, IProgress<string>? progress)
    {
        // Holds top-level platform-owned, non-CR_ assembly names without extension, compared
        // case-insensitively; subfolders of Binaries are not scanned.
        var flat = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(binariesDir))
        {
            foreach (var path in Directory.GetFiles(binariesDir, "*.dll", SearchOption.TopDirectoryOnly))
            {
                if (IsCrossChannelComparable(Path.GetFileName(path)))
                {
                    flat.Add(Path.GetFileNameWithoutExtension(path));
                }
            }
        }

        // An empty flat set ends the check before any package is opened.
        if (flat.Count == 0)
        {
            if (progress is not null)
            {
                progress.Report(
                    "Framework payload carries no flat platform-owned assemblies under Binaries/ — " +
                    "packages-only layout, cross-channel coverage check skipped.");
            }
            return;
        }

        // A missing package folder ends the check silently, with no progress message.
        if (!Directory.Exists(packageSourceDir))
        {
            return;
        }

        var packagePaths = Directory.GetFiles(packageSourceDir, "*.nupkg", SearchOption.TopDirectoryOnly);
        if (packagePaths.Length == 0)
        {
            // No packages to compare the flat listing against.
            return;
        }

        var packaged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var packagePath in packagePaths)
        {
            // Each package is opened as a ZIP archive; only lib/ entries ending in .dll are
            // considered.
            using var zip = System.IO.Compression.ZipFile.OpenRead(packagePath);
            var libEntries = zip.Entries
                .Where(x => x.FullName.StartsWith("lib/", StringComparison.OrdinalIgnoreCase)
                         && x.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Example: lib/net8.0/A.dll and lib/netstandard2.0/A.dll give the TFMs net8.0 and
            // netstandard2.0; a bare lib/A.dll splits into two parts and adds no TFM.
            var tfms = libEntries.Select(x => x.FullName.Split('/')).Where(x => x.Length >= 3).Select(x => x[1]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var selectedTfm = NuGetPayloadLayout.SelectTargetFramework(tfms);
            // A package with no selectable TFM adds nothing to the packaged set and is not
            // reported.
            if (selectedTfm is null)
            {
                continue;
            }

            // Only the selected TFM's entries count, nested ones included, because the name is
            // taken from the last path segment.
            foreach (var entry in libEntries.Where(x => x.FullName.StartsWith("lib/" + selectedTfm + "/", StringComparison.OrdinalIgnoreCase)))
            {
                var name = Path.GetFileName(entry.FullName);
                if (name.Length > 0 && IsCrossChannelComparable(name))
                {
                    packaged.Add(Path.GetFileNameWithoutExtension(name));
                }
            }
        }

        // Example: flat {A, B} against packaged {B, C} gives flatOnly [A] and packageOnly [C] and
        // aborts; flat {A} against packaged {a} matches. Ordinal sorting keeps the listed names in
        // a stable order.
        var flatOnly = flat.Except(packaged, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var packageOnly = packaged.Except(flat, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (flatOnly.Count == 0 && packageOnly.Count == 0)
        {
            if (progress is not null)
            {
                progress.Report(
                    $"Framework payload coverage verified for {version}: {flat.Count} platform-owned " +
                    $"assemblies present in BOTH Binaries/ and the {packagePaths.Length} embedded NuGet package(s).");
            }
            return;
        }

        var detail = new List<string>();
        if (flatOnly.Count > 0)
        {
            detail.Add($"present in Binaries/ but carried by NO embedded package " +
                       $"({flatOnly.Count}): {string.Join(", ", flatOnly)}");
        }
        if (packageOnly.Count > 0)
        {
            detail.Add($"carried by an embedded package but absent from Binaries/ " +
                       $"({packageOnly.Count}): {string.Join(", ", packageOnly)}");
        }

        throw new InstallationAbortedException(
            SetupErrorCode.ManifestInvalid,
            $"Framework package {version} is internally inconsistent: its flat Binaries/ " +
            "listing and its embedded NuGet packages do not cover the same set of " +
            "platform-owned assemblies. " + string.Join("; ", detail) + ". A pool assembled " +
            "from a partial payload fails at assembly-resolution time instead, far from " +
            "this cause. " + RefusedInstallScopeNotice);
    }

    /// <summary>
    /// Requires a Framework release to carry its third-party assembly closure through at least
    /// one channel: files under <c>Binaries/NugetLibs</c>, <c>Binaries/runtimes</c> or foreign
    /// flat assemblies in the payload, or non-platform packages in <c>manifest.packages[]</c>.
    /// Reports which channel supplied it and refuses the install when neither does.
    /// </summary>
    internal static void ResolveForeignClosureChannel(
        string binariesDir, IReadOnlyList<FrameworkManifestNuGetPackage> manifestPackages, IProgress<string>? progress)
    {
        var legacyLibsDir = Path.Combine(binariesDir, "NugetLibs");
        var runtimesDir = Path.Combine(binariesDir, "runtimes");
        // Counts files at any depth under NugetLibs and runtimes plus top-level dlls without the
        // owned prefixes; any non-zero total is enough.
        var payloadFileCount = CountFiles(legacyLibsDir)
            + CountFiles(runtimesDir)
            + CountFlatForeignAssemblies(binariesDir);

        var foreignPackageCount = 0;
        // A null or empty id counts as foreign, because the ownership test returns false for it.
        for (var i = 0; i < manifestPackages.Count; i++)
        {
            if (!IsLorsalinOwnedPackageId(manifestPackages[i].Id))
            {
                foreignPackageCount++;
            }
        }

        // When the payload carries files, its channel is the one reported, and foreign packages
        // are only mentioned alongside it.
        if (payloadFileCount > 0)
        {
            if (progress is not null)
            {
                progress.Report(
                    $"Third-party closure: from the payload ({payloadFileCount} file(s) under " +
                    "Binaries/NugetLibs, Binaries/runtimes " +
                    $"and the flat Binaries listing)" +
                    (foreignPackageCount > 0 ? $", plus {foreignPackageCount} foreign package(s) from the NuGet channel." : "."));
            }
            return;
        }

        if (foreignPackageCount > 0)
        {
            if (progress is not null)
            {
                progress.Report(
                    $"Third-party closure: from the NuGet channel ({foreignPackageCount} foreign package(s) in " +
                    $"manifest.packages[]). The payload carried no foreign tree — that is the expected " +
                    $"shape since Categories:Framework:EmitForeignPayload was retired, not a defect.");
            }
            return;
        }

        // Reached only when the payload total and the foreign-package count are both zero,
        // including a manifest with no packages at all.
        throw new InstallationAbortedException(
            SetupErrorCode.ManifestInvalid,
            "Framework payload carries NO third-party closure in any channel: no " +
            "Binaries/NugetLibs, no Binaries/runtimes, " +
            "no foreign assembly in the flat Binaries listing, and every one of the " +
            $"{manifestPackages.Count} package(s) in manifest.packages[] is Lorsalin-owned. Every host resolves " +
            "its third-party assemblies from Version/Current/Nugets, so this instance would install cleanly and " +
            "then fail at assembly resolution the first time a service starts — the failure would surface as a " +
            "FileNotFoundException or DllNotFoundException with nothing pointing back here. " +
            "Acquiring the closure from the NuGet feed instead is NOT yet possible during a fresh install: " +
            "this installer holds no feed credential (the key arrives with registration, and registration " +
            "needs a running console host), so the anonymous feed surface has to land first. " +
            "Re-publish the framework with Categories:Framework:EmitForeignPayload=true, or with " +
            "Categories:Framework:HostClosureAsPackages=true so the closure ships as packages. " + RefusedInstallScopeNotice);
    }

    /// <summary>
    /// Maps each payload layout entry to the <c>manifest.packages[]</c> row with the same id and
    /// version. An entry with no matching row means producer/installer skew and refuses the
    /// install.
    /// </summary>
    private static IReadOnlyList<FrameworkManifestNuGetPackage> ResolveLayoutPackages(
        FrameworkPackageManifest manifest, FrameworkPayloadLayout layout)
    {
        // Keyed "id/version" case-insensitively; for duplicate rows the first one is kept.
        var byIdVersion = new Dictionary<string, FrameworkManifestNuGetPackage>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < manifest.Packages.Count; i++)
        {
            var candidate = manifest.Packages[i];
            var candidateKey = candidate.Id + "/" + candidate.Version;
            if (!byIdVersion.ContainsKey(candidateKey))
            {
                byIdVersion[candidateKey] = candidate;
            }
        }

        // Output follows layout entry order, one row per entry, so two entries routing the same
        // id/version yield that row twice.
        var resolved = new List<FrameworkManifestNuGetPackage>(layout.Entries.Count);
        for (var i = 0; i < layout.Entries.Count; i++)
        {
            var entry = layout.Entries[i];
            if (byIdVersion.TryGetValue(entry.Id + "/" + entry.Version, out var owner))
            {
                resolved.Add(owner);
                continue;
            }

            // Example: an entry for X 1.0.0 against a manifest holding only X 1.0.1 finds no
            // "X/1.0.0" key and aborts; an empty Target prints as "(category root)".
            throw new InstallationAbortedException(
                SetupErrorCode.ManifestInvalid,
                $"manifest.payloadLayout routes '{entry.Id}' {entry.Version} to '{(string.IsNullOrEmpty(entry.Target) ? "(category root)" : entry.Target)}', but manifest.packages[] does not declare that id at that version, so its contents could not be verified against anything. The two lists are emitted from the same source by the producer — a disagreement between them means the release was built by a tool that no longer matches this installer. " + RefusedInstallScopeNotice);
        }

        return resolved;
    }

    private static int CountFiles(string root)
    {
        // A missing folder counts as zero instead of throwing, so absent channels simply add
        // nothing.
        if (!Directory.Exists(root))
        {
            return 0;
        }

        return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length;
    }

    /// <summary>
    /// Top-level <c>*.dll</c> that are not Lorsalin-prefixed.
    /// </summary>
    private static int CountFlatForeignAssemblies(string binariesDir)
    {
        // A missing Binaries folder counts as zero foreign assemblies.
        if (!Directory.Exists(binariesDir))
        {
            return 0;
        }

        var count = 0;
        // Only the top level is scanned; e.g. Foo.dll counts while a CR_-prefixed dll does not.
        foreach (var path in Directory.GetFiles(binariesDir, "*.dll", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            if (!name.StartsWith("Lorsalin.", StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("CR_", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Owned means the exact bare id or either prefix tested, case-insensitively; e.g. "cr_tools"
    /// is owned and "System.Text.Json" is foreign.
    /// </summary>
    private static bool IsLorsalinOwnedPackageId(string packageId) =>
        !string.IsNullOrEmpty(packageId)
        && (packageId.StartsWith("Lorsalin.", StringComparison.OrdinalIgnoreCase)
            || packageId.StartsWith("CR_", StringComparison.OrdinalIgnoreCase)
            || string.Equals(
                packageId,
                "Lorsalin",
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The member set both sides of the coverage check are taken over: platform-owned
    /// assemblies, excluding <c>CR_</c>-prefixed ones.
    /// </summary>
    private static bool IsCrossChannelComparable(string fileName) =>
        InstancePoolRouter.IsPlatformOwned(fileName)
        && !fileName.StartsWith("CR_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Records the installed version as <c>Framework.Version</c> in <c>Version/instance.json</c> (the key
    /// the hosts and the deployer's Web gate read), keeping every other key of the file.
    /// </summary>
    private static void WriteInstanceFrameworkVersion(string versionRoot, string version)
    {
        var path = Path.Combine(versionRoot, "instance.json");
        // A missing file starts from an empty object; an existing one is parsed so its other keys
        // survive the rewrite.
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
        // A Framework value that is absent or not an object, e.g. a string, is replaced by a new
        // object that holds only Version.
        if (root["Framework"] is not JsonObject framework) root["Framework"] = framework = new JsonObject();
        framework["Version"] = version;
        // The whole document is rewritten indented, not merged in place.
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string? ReadCurrentVersion(string versionRoot)
    {
        var markerFile = Path.Combine(versionRoot, "framework.version");
        // No marker file means no previous install is recorded for this instance.
        if (!File.Exists(markerFile))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(markerFile));
            // TryGetProperty matches the name case-sensitively, and only a string value is
            // returned; a number or a missing property yields null, just as an unreadable file
            // does.
            if (doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String)
            {
                return v.GetString();
            }
        }
        catch
        {
            // Malformed marker: caller treats as first-time install.
        }

        return null;
    }
}
