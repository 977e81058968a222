using System;
using System.Collections.Generic;
using System.IO;
using Setup.Platform.Services;                              // ServiceNameHelper.SanitizeWindowsServiceName

namespace Setup.Core.Input;

/// <summary>
/// First step of installation: resolve and validate the install-time parameters — install
/// directory, environment, instance name, port, and for a non-main instance the MAIN URL.
///
/// Resolution is a pure step over the options plus an input source. A source that can prompt
/// is asked; a silent (headless / in-memory) source must have everything supplied up front.
///
/// The sequence:
///
///   1. install directory   — custom path, else the default;
///                             a) null       → default path, e.g. C:\Lorsalin;
///                             b) empty      → default path;
///                             c) not exists → create it;
///                             d) unwritable → cannot install; stop.
///   2. main instance?      — is this installation the MAIN instance?
///   3. environment         — Production by default; Test and Development as options 2 and 3,
///                             typed value accepted (case-insensitive).
///   4. instance name       — custom name, otherwise "Default" for a MAIN installation.
///   5. port                — resolved per product.
///   6. verify MAIN url     — mandatory if the current installation is not the MAIN instance.
///
/// Input that is not correct is asked again, up to three times.
/// </summary>
public static class InstallInputResolver
{
    /// <summary>Ask at most this many times for any single input.</summary>
    private const int MaxPromptRounds = 3;

    /// <summary>
    /// Used in two places: when a silent source supplies no environment, and when a prompting
    /// source gives no recognised answer after three rounds.
    /// </summary>
    private const string DefaultEnvironment = "Production";

    /// <summary>
    /// Reserved for the MAIN installation. A secondary installation is refused this name, and the
    /// comparison ignores case, so "default" is refused too.
    /// </summary>
    private const string DefaultInstanceName = "Default";

    /// <summary>
    /// Resolves the base install-time parameters from <paramref name="source"/> into
    /// <paramref name="options"/>.
    ///
    /// A supplied-but-unusable install directory is refused, never silently replaced by the
    /// default.
    /// </summary>
    /// <param name="options">The installation options being built; fields are filled in.</param>
    /// <param name="source">Where answers come from: console, UI, or headless/in-memory.</param>
    /// <param name="errors">Populated with any failures when the method returns <c>false</c>.</param>
    /// <param name="log">Optional progress sink.</param>
    /// <param name="environmentPreset">
    /// Whether the Environment was already stated before resolution. A preset value is honoured
    /// by every input source; false = not stated — then a prompting source asks (default
    /// Production) and a silent one takes that default when none is set.
    /// </param>
    /// <param name="probe">Verifies the MAIN URL; a <see cref="MainInstanceProbe"/> when null.</param>
    /// <returns>
    /// <c>true</c> when every input resolved to a valid value; <c>false</c> if one could not
    /// be established (also covered by <paramref name="errors"/>).
    /// </returns>
    public static bool Resolve(InstallationOptions options,
                               IInstallInputSource source,
                               out IReadOnlyList<InstallInputError> errors,
                               IProgress<string>? log = null,
                               bool environmentPreset = false,
                               IMainInstanceProbe? probe = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(source);

        // Every step runs even after an earlier one fails, so a single pass reports all unusable
        // inputs together.
        var failures = new List<InstallInputError>();

        // The order matters. IsMainInstance must be settled before the instance name and MAIN URL,
        // because both branch on it. Apply also reads options.InstallDir in whatever state step 1
        // left it.
        ResolveInstallDir(options, source, failures, log);          // 1. directory, valid + usable (retries)
        ResolveIsMain(options, source);                             // 2. main or secondary?
        ResolveEnvironment(options, source, environmentPreset, log);// 3. environment, unless preset
        ResolveInstanceName(options, source, failures, log);        // 4. instance name per the answers (retrying)
        if (!PortPlanner.Resolve(options, source, out var portErrors, log))
            failures.AddRange(portErrors);                          // 5. port per product
        // This step returns at once for a MAIN installation, so it only ever adds errors for a
        // secondary one.
        ResolveMainInstanceUrl(options, source, failures, log, probe); // 6. MAIN URL — asked, retried up to 3, then verified

        errors = failures;
        return failures.Count == 0;
    }

    // ----------------------------------------------------------------- directory

    /// <summary>
    /// The install directory, with the branches exactly as specified:
    ///   a) null  → DefaultInstallDir();
    ///   b) empty → DefaultInstallDir();
    ///   c) not exists → create it;
    ///   d) unwritable → cannot install; stop (an explicit parameter asks no second question).
    ///
    /// A supplied directory that fails (d) is REFUSED, not resolved to the default.
    /// </summary>
    private static void ResolveInstallDir(InstallationOptions options, IInstallInputSource source,
                                          List<InstallInputError> errors, IProgress<string>? log)
    {
        // (a) / (b): null or whitespace.
        string candidate = string.IsNullOrWhiteSpace(options.InstallDir)
            ? DefaultInstallDir()
            : options.InstallDir.Trim();

        // Ask only when a person is there to ask AND no directory was stated as a parameter.
        // Otherwise the supplied value is validated ONCE and, if it is unusable, the install stops.
        bool askUser = source.CanPrompt && !options.InstallDirExplicit;
        // Without a user to ask, this loop ends in its first round, either by accepting the value
        // or by recording an error.
        for (int round = 0; round < MaxPromptRounds; round++)
        {
            if (askUser)
            {
                string asked = source.Ask("Install directory", candidate);
                // A blank answer keeps the offered candidate, so pressing Enter accepts the
                // default that was shown.
                if (!string.IsNullOrWhiteSpace(asked)) candidate = asked.Trim();
            }

            // Each round validates from scratch, including creating and then removing the
            // directory again.
            string? problem = ValidateDirectory(candidate, log);
            if (problem is null)
            {
                // Recorded in full, so a relative answer still gives the services absolute paths.
                options.InstallDir = Path.GetFullPath(candidate);
                return;
            }

            log?.Report($"[input] Install directory '{candidate}': {problem}");

            // A value we did not ask for cannot be re-prompted, so the install stops here.
            if (!askUser)
            {
                errors.Add(new InstallInputError(
                    "installDir", InstallInputErrorCodes.InstallDirNotWritable, problem));
                return;
            }
        }

        // Only reachable when asking. The message names the last candidate tried, not the first
        // one.
        errors.Add(new InstallInputError(
            "installDir", InstallInputErrorCodes.InstallDirNotWritable,
            $"Install directory '{candidate}' is not usable after {MaxPromptRounds} attempts."));
    }

    /// <summary>
    /// Platform default: C:\Lorsalin on Windows, /opt/lorsalin elsewhere.
    /// </summary>
    private static string DefaultInstallDir() => OperatingSystem.IsWindows()
        ? Path.Combine("C:\\", "Lorsalin")
        : "/opt/lorsalin";

    /// <summary>
    /// Returns <c>null</c> when <paramref name="path"/> names a directory that can be created
    /// and written to; otherwise a human-readable reason.
    ///
    /// Writability is proven by an actual write of a probe file, which is removed again.
    /// Directories this call created are removed again afterwards, innermost first, whatever
    /// the outcome; directories that already existed are left alone.
    ///
    /// NOT a claim that a full installation into the path is guaranteed — later steps can still
    /// surface filesystem problems.
    /// </summary>
    private static string? ValidateDirectory(string path, IProgress<string>? log)
    {
        // Checked before GetFullPath, so an empty path gets this plain reason instead of an
        // exception message.
        if (string.IsNullOrWhiteSpace(path)) return "Path is empty.";

        string full;
        // A relative path resolves against the current working directory.
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) { return $"Not a usable path ({ex.Message})."; }

        // Levels the next call will CREATE, recorded BEFORE creation. Walking up from the
        // target, the walk ends at the first level that already exists.
        var createdLevels = NonExistentLevels(full);

        // This outer try exists so that its finally also runs after a failed create. Any levels
        // created before the failure are then removed as well.
        try
        {
            try { Directory.CreateDirectory(full); }
            catch (Exception ex) { return $"Cannot be created ({ex.Message})."; }

            // The GUID in the name keeps the probe from overwriting a file that may already be in
            // the directory.
            string probe = Path.Combine(full, $".lorsalin-write-probe-{Guid.NewGuid():N}");
            try
            {
                File.WriteAllText(probe, "probe");          // the actual proof of writability
                // This return still passes through both finally blocks. The probe file is deleted,
                // and then any levels this call created are removed again. A new directory is
                // therefore only shown to be creatable; it is not left behind.
                return null;
            }
            catch (Exception ex)
            {
                return $"Not writable ({ex.Message}).";
            }
            finally
            {
                // Without a guard, a delete failure would override the result already returned. It
                // is swallowed so the verdict stands.
                try { if (File.Exists(probe)) File.Delete(probe); }
                catch { /* best effort */ }
            }
        }
        finally
        {
            // Only directories this call itself created, innermost first; a level that cannot
            // be removed stops the removal.
            RemoveProbeLevels(createdLevels, log);
        }
    }

    /// <summary>
    /// The not-yet-existing levels <paramref name="full"/> would cross, deepest first — the set
    /// one subsequent create call produces. A contiguous run from the target upwards: the walk
    /// stops at the first level that already exists.
    /// </summary>
    private static List<string> NonExistentLevels(string full)
    {
        var levels = new List<string>();
        // The walk ends at the first existing ancestor, or at the root, whose Parent is null.
        // Example: target C:\A\B\C with only C:\ existing gives [C:\A\B\C, C:\A\B, C:\A].
        for (var dir = new DirectoryInfo(full); dir is not null && !dir.Exists; dir = dir.Parent)
            levels.Add(dir.FullName);
        return levels;
    }

    /// <summary>
    /// Removes this call's own probe directories in <see cref="NonExistentLevels"/> order,
    /// deepest first — each removal is non-recursive. A removal failure is LOGGED, never fatal.
    /// </summary>
    private static void RemoveProbeLevels(List<string> levels, IProgress<string>? log)
    {
        foreach (var level in levels)
        {
            try
            {
                // Non-recursive removal never deletes a level that holds anything else, such as a
                // probe file that could not be deleted. Content this call did not create is never
                // touched.
                Directory.Delete(level, recursive: false);
            }
            catch (Exception ex)
            {
                log?.Report($"[input] Write-probe directory '{level}' could not be removed " +
                            $"({ex.Message}); leaving it in place.");
                // The parent still contains the level that could not be removed, so deleting the
                // parent would also fail.
                return;  // outer levels cannot be removed either once this one cannot
            }
        }
    }

    // -------------------------------------------------------------- main / env

    /// <summary>
    /// Whether this installation is the MAIN instance. A prompting source is asked to confirm,
    /// with the current value as the default; a silent source keeps the supplied value.
    /// </summary>
    private static void ResolveIsMain(InstallationOptions options, IInstallInputSource source)
    {
        // A silent source keeps the supplied value; with nothing supplied, this field keeps
        // whatever value options already held.
        if (!source.CanPrompt) return;            // silent source keeps supplied/default
        options.IsMainInstance = source.Confirm("Is this the MAIN installation?", options.IsMainInstance);
    }

    /// <summary>
    /// The environment question. A preset value stands; otherwise a prompting source is asked,
    /// and a silent one keeps the supplied value, else Production.
    /// </summary>
    /// <param name="preset">
    /// Whether the Environment was already stated before resolution. A preset value is honoured
    /// by EVERY source, including the interactive ones.
    /// </param>
    private static void ResolveEnvironment(InstallationOptions options, IInstallInputSource source,
                                           bool preset, IProgress<string>? log)
    {
        // A preset value is kept even when it is blank or not one of the three names; it is not
        // normalised here.
        if (preset) return;                         // already decided — this question's answer stands

        // A silent source: no user to ask — the supplied value, else Production.
        if (!source.CanPrompt)
        {
            if (string.IsNullOrWhiteSpace(options.Environment))
                options.Environment = DefaultEnvironment;
            return;
        }

        for (int round = 0; round < MaxPromptRounds; round++)
        {
            // The offered default "1" and a blank answer both map to Production through
            // NormalizeEnvironment.
            string asked = source.Ask("Installation type  [1] Production (default)  [2] Test  [3] Development", "1");
            string? normalized = NormalizeEnvironment(asked);
            if (normalized is not null)
            {
                options.Environment = normalized;
                return;
            }
            // A rejected answer only costs a round. After three, Production is assumed rather than
            // recorded as an error.
            log?.Report($"[input] '{asked}' is not an installation type. Answer 1, 2 or 3.");
        }

        // Never leave it unresolved: Production is a complete answer.
        options.Environment = DefaultEnvironment;
        log?.Report($"[input] Installation type not answered after {MaxPromptRounds} attempts; assuming {DefaultEnvironment}.");
    }

    /// <summary>
    /// Maps an answer to a canonical environment name, or <c>null</c> when it is not one.
    /// Blank means the default.
    /// </summary>
    private static string? NormalizeEnvironment(string? answer)
    {
        // Trimmed and lowercased before matching. For example, " PROD " gives Production, "2"
        // gives Test, "Dev" gives Development, and "qa" gives null, which means ask again.
        return (answer ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "production" or "prod" or "1" or "" => DefaultEnvironment,
            "test" or "2"                        => "Test",
            "development" or "dev" or "3"        => "Development",
            _ => null,
        };
    }

    // ------------------------------------------------------------ instance name

    /// <summary>
    /// The instance name. A MAIN installation falls back to "Default"; a secondary installation
    /// needs a name of its own other than "Default". A prompting source is asked, re-prompted up
    /// to three times; a silent source without a usable secondary name fails in the error set.
    /// </summary>
    private static void ResolveInstanceName(InstallationOptions options, IInstallInputSource source,
                                            List<InstallInputError> errors, IProgress<string>? log)
    {
        // A null name is treated like a blank one.
        string supplied = options.InstanceName?.Trim() ?? string.Empty;

        bool needsUserName = !options.IsMainInstance;
        if (!source.CanPrompt)
        {
            // A silent secondary install fails here, before Apply, so "Default" never reaches the
            // sanitiser for a secondary instance.
            if (needsUserName &&
                (supplied.Length == 0 || string.Equals(supplied, DefaultInstanceName, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add(new InstallInputError(
                    "instanceName", InstallInputErrorCodes.InstanceNameRequired,
                    "A secondary installation must be given its own instance name (--instance-name)."));
                return;
            }

            // A silent MAIN install with no name becomes "Default".
            Apply(options, supplied.Length == 0 ? DefaultInstanceName : supplied, errors, log);
            return;
        }

        // Offered default: main → the supplied value, else "Default"; secondary → the supplied
        // value unless it is blank or "Default".
        string? offered = needsUserName
            ? (string.Equals(supplied, DefaultInstanceName, StringComparison.OrdinalIgnoreCase) ? null : NullIfEmpty(supplied))
            : (supplied.Length == 0 ? DefaultInstanceName : supplied);

        // For a secondary install with a blank or "Default" supplied name, nothing is offered. A
        // blank answer then leaves an empty candidate and costs a round.
        for (int round = 0; round < MaxPromptRounds; round++)
        {
            string asked = source.Ask("Instance name", offered);
            string candidate = string.IsNullOrWhiteSpace(asked) ? (offered ?? string.Empty) : asked.Trim();

            if (string.IsNullOrWhiteSpace(candidate))
            {
                log?.Report("[input] Instance name is required for a secondary installation.");
                continue;
            }

            // A typed "Default", in any case, is refused for a secondary installation as well.
            if (needsUserName && string.Equals(candidate, DefaultInstanceName, StringComparison.OrdinalIgnoreCase))
            {
                log?.Report($"[input] Instance name '{candidate}' is reserved for the MAIN installation.");
                continue;
            }

            // This is the same test Apply makes. Checking it here lets an unusable name cost a
            // round instead of failing at once.
            if (string.IsNullOrWhiteSpace(ServiceNameHelper.SanitizeWindowsServiceName(candidate)))
            {
                log?.Report($"[input] Instance name '{candidate}' contains no usable letters or digits.");
                continue;
            }

            Apply(options, candidate, errors, log);
            return;
        }

        errors.Add(new InstallInputError(
            "instanceName", InstallInputErrorCodes.InstanceNameRequired,
            $"Instance name was not supplied after {MaxPromptRounds} attempts."));
    }

    /// <summary>
    /// Normalizes the chosen name to valid Windows-service syntax
    /// (<see cref="ServiceNameHelper.SanitizeWindowsServiceName"/>) and records it, reporting
    /// any change. A name with no legal characters at all is refused. Then reports an
    /// already-installed copy under the same name in the install directory, if one is found.
    /// </summary>
    private static void Apply(InstallationOptions options, string chosen, List<InstallInputError> errors,
                              IProgress<string>? log)
    {
        // The name is recorded in sanitised form. Any later step sees the sanitised name, not the
        // typed one.
        string sanitized = ServiceNameHelper.SanitizeWindowsServiceName(chosen);
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            errors.Add(new InstallInputError(
                "instanceName", InstallInputErrorCodes.InstanceNameInvalid,
                $"Instance name '{chosen}' contains no ASCII letters or digits."));
            return;
        }

        // The comparison is ordinal, so a change of case alone is also reported as a
        // normalisation.
        if (!string.Equals(sanitized, chosen, StringComparison.Ordinal))
            log?.Report($"[input] Instance name '{chosen}' normalised to '{sanitized}'.");

        options.InstanceName = sanitized;

        // Only reported, never an error. An existing installation under the same name does not
        // stop resolution.
        var existing = ExistingInstallProbe.Detect(options.InstallDir, sanitized);
        if (existing is not null) log?.Report($"[input] {existing.Describe()}");
    }

    // -------------------------------------------------------------- main URL

    /// <summary>
    /// Step 6 — the URL of the main instance. Mandatory for a secondary installation.
    ///
    /// The URL is ASKED (when someone is there to ask), validated as a well-formed absolute
    /// http/https URL, then VERIFIED by <see cref="IMainInstanceProbe"/>. A reject is reported
    /// with its reason and re-asked, up to <see cref="MaxPromptRounds"/> attempts; after that
    /// (or at once for a silent source) it is recorded as an error.
    ///
    /// An ACCEPT is not always an exact echo: the probe may resolve the typed URL to the
    /// service URL the instance declares, and that is what gets recorded.
    /// </summary>
    private static void ResolveMainInstanceUrl(InstallationOptions options, IInstallInputSource source,
                                               List<InstallInputError> errors, IProgress<string>? log,
                                               IMainInstanceProbe? probe)
    {
        // A MAIN instance has no main to point at.
        if (options.IsMainInstance) return;

        // The default probe is only built for a secondary installation, after the MAIN check
        // above.
        probe ??= new MainInstanceProbe();
        string supplied = options.MainInstanceUrl?.Trim() ?? string.Empty;

        if (!source.CanPrompt)
        {
            // No screen to ask on: a missing, invalid or unverified URL is an error.
            if (supplied.Length == 0)
            {
                errors.Add(new InstallInputError(
                    "mainInstanceUrl", InstallInputErrorCodes.MainUrlRequired,
                    "A secondary installation must be told the MAIN instance URL (--main-url)."));
                return;
            }

            // A silent source gets one attempt. An invalid or unverified URL is recorded
            // immediately, with the probe's code when it gives one.
            if (!TryNormalizeUrl(supplied, out var normalized, out var invalid))
            {
                errors.Add(new InstallInputError("mainInstanceUrl", InstallInputErrorCodes.MainUrlInvalid, invalid!));
                return;
            }

            var outcome = probe.Probe(normalized!);
            if (!outcome.Ok)
            {
                errors.Add(new InstallInputError(
                    "mainInstanceUrl", outcome.FailureCode ?? InstallInputErrorCodes.MainUrlUnreachable,
                    outcome.FailureDetail ?? $"MAIN instance {normalized} could not be verified."));
                return;
            }
            AcceptMainInstance(options, normalized!, outcome, log);
            return;
        }

        // An empty turn is a re-prompt, not a default (there is none to take). Re-prompt until
        // a verified instance or the attempt budget is spent.
        string reason = InstallInputErrorCodes.MainUrlUnreachable, detail = $"MAIN instance URL was not verified after {MaxPromptRounds} attempts.";
        // reason and detail always hold the most recent round's failure, so the final error
        // explains why the last attempt failed.
        for (int round = 0; round < MaxPromptRounds; round++)
        {
            string asked = source.Ask("MAIN instance URL", supplied.Length == 0 ? null : supplied);
            // A blank answer reuses the value offered; it only becomes empty if nothing was ever
            // supplied.
            string candidate = string.IsNullOrWhiteSpace(asked) ? supplied : asked.Trim();

            if (candidate.Length == 0)
            {
                log?.Report("[input] MAIN instance URL is required for a secondary installation.");
                reason = InstallInputErrorCodes.MainUrlRequired;
                detail = "A secondary installation must be told the MAIN instance URL.";
                continue;
            }

            if (!TryNormalizeUrl(candidate, out var normalized, out var invalid))
            {
                log?.Report($"[input] {invalid}");
                // The malformed value is offered again so it can be edited rather than retyped.
                supplied = candidate;
                reason = InstallInputErrorCodes.MainUrlInvalid;
                detail = invalid!;
                continue;
            }

            var outcome = probe.Probe(normalized!);
            if (outcome.Ok)
            {
                AcceptMainInstance(options, normalized!, outcome, log);
                return;
            }

            reason = outcome.FailureCode ?? InstallInputErrorCodes.MainUrlUnreachable;
            detail = outcome.FailureDetail ?? $"MAIN instance {normalized} could not be verified.";
            log?.Report($"[input] {normalized} rejected [{reason}]: {detail}");
            // The normalised URL is offered next round, not the raw typed text.
            supplied = normalized!;  // re-prompt with what was just tried, not with blank
        }

        errors.Add(new InstallInputError("mainInstanceUrl", reason, detail));
    }

    /// <summary>
    /// Records an accepted MAIN and reports whether it was verified as typed or resolved to
    /// another service URL.
    /// </summary>
    private static void AcceptMainInstance(InstallationOptions options, string entered,
                                           MainProbeResult result, IProgress<string>? log)
    {
        // When the probe gives no resolved URL, the normalised entered URL is recorded.
        string serviceUrl = string.IsNullOrWhiteSpace(result.ResolvedServiceUrl) ? entered : result.ResolvedServiceUrl;
        options.MainInstanceUrl = serviceUrl;
        // This comparison ignores case, so a resolved URL differing only in case is logged as
        // "verified", but the probe's form is still what gets recorded.
        if (!string.Equals(serviceUrl, entered, StringComparison.OrdinalIgnoreCase))
            log?.Report($"[input] MAIN resolved: {entered} -> {serviceUrl} (instance={result.InstanceName}, framework={result.FrameworkVersion})");
        else
            log?.Report($"[input] MAIN verified: {serviceUrl} (instance={result.InstanceName}, framework={result.FrameworkVersion})");
    }

    /// <summary>
    /// An absolute http/https URL reduced to scheme, authority and path, without query,
    /// fragment or trailing slash: <c>http://main-host:5005</c> or with a path such as
    /// <c>http://main-host/instance-1</c>. A root slash normalizes to the bare base.
    /// </summary>
    private static bool TryNormalizeUrl(string value, out string? normalized, out string? reason)
    {
        normalized = null;
        reason = null;

        // A URL such as "main-host:5005" may parse as an absolute URI with scheme "main-host". The
        // scheme check below then rejects it.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            reason = $"'{value}' is not an absolute URL (expected e.g. http://main-host:5005).";
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            reason = $"'{value}' must use http or https (got '{uri.Scheme}').";
            return false;
        }

        normalized = uri.GetLeftPart(UriPartial.Authority)
            + uri.AbsolutePath.TrimEnd('/');
        return true;
    }

    /// <summary>
    /// The input must not be null; only an empty string maps to null.
    /// </summary>
    internal static string? NullIfEmpty(string s) => s.Length == 0 ? null : s;
}
