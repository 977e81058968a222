using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

using Lorsalin.Common.HostRuntime;

namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// Assembly routing rules for the instance layout.
/// </summary>
/// <remarks>
/// One routing opinion, two consumers. The update/deploy path uses it to decide where each payload file is
/// written; the oil check uses it to compare like with like.
///
/// The branch rule is ownership, decided by the managed assembly name:
/// - <c>Lorsalin.*</c> and <c>CR_*</c> → the framework pool. These are this platform's own assemblies and
///   are released together.
/// - everything else → <c>NugetLibs</c> (payload <c>NugetLibs/**</c>), <c>runtimes</c> (payload
///   <c>runtimes/**</c>), or the shared Dlls pool for loose top-level files, preserving the payload's own
///   subdirectories verbatim.
/// </remarks>
public static class InstancePoolRouter
{
  public const string RuntimesDirectoryName = "runtimes";
  public const string NugetLibsDirectoryName = "NugetLibs";
  public const string VersionMarkerFileName = ".version";

  public const string FlagGeneratedAppInFrameworkPool = "generated-app-in-framework-pool";
  public const string FlagRetainedNotInPayload = "retained-not-in-payload";
  public const string FlagPurgedNotInPayload = "purged-not-in-payload";
  /// <summary>
  /// A managed DLL whose simple name already exists in a pool under a DIFFERENT path. The payload
  /// copy was NOT placed into the shared pool — it is parked under
  /// <c>&lt;pool&gt;/_incoming-&lt;version&gt;/</c> so adopting it becomes a deliberate separate
  /// decision. Replacing the pooled copy instead would swap the assembly under an instance that is
  /// bound to it.
  /// </summary>
  public const string FlagSharedPoolCollision = "shared-pool-collision";

  /// <summary>
  /// Directory name prefix for update staging (<c>_incoming-&lt;version&gt;</c>).
  /// </summary>
  public const string IncomingDirectoryPrefix = "_incoming-";

  const string NugetLibsPoolLabel = "NugetLibs";
  const string FrameworkCategoryName = "Framework";

  /// <summary>
  /// Ledger of every file a routing pass placed or removed. Written into the version-manifest directory
  /// as UTF-8 JSON <c>{"schema":"lorsalin.instance.pool-ledger@1","updatedUtc":"...","placements":[...]}</c>.
  /// </summary>
  public const string LedgerFileName = "pool-manifest.json";

  /// <summary>
  /// Paths compare case-insensitively on Windows and ordinally elsewhere, so the same two strings
  /// can be equal on one host and distinct on another; file-name prefixes and markers use
  /// OrdinalIgnoreCase everywhere instead.
  /// </summary>
  static readonly StringComparison PathComparison =
    OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

  static readonly string[] PoolResidentFileNames = { VersionMarkerFileName };

  /// <summary>
  /// True when <paramref name="fileName"/> names a pool-resident marker file (case-insensitive).
  /// </summary>
  public static bool IsPoolResidentMarker(string fileName)
  {
    return PoolResidentFileNames.Any(marker => string.Equals(marker, fileName, StringComparison.OrdinalIgnoreCase));
  }

  static string Sanitize(string value)
  {
    // Each character that is invalid in a file name becomes '_', so a release version such as
    // "1.2/3" yields one directory leaf rather than a nested path; an empty value stays empty.
    foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
    return value;
  }

  /// <summary>
  /// Copy one payload file and carry the executable mode across (<see cref="HostLaunchCore.CarryExecutableMode"/>).
  /// </summary>
  /// <remarks>
  /// Every routed copy in this class goes through here, because losing +x changes behaviour while the bytes
  /// still hash equal — an <c>apphost</c> without the bit fails at launch with nothing on disk pointing at
  /// the copy as the cause.
  /// </remarks>
  static void CopyWithMode(string sourceFile, string target, CopyStats stats)
  {
    File.Copy(sourceFile, target, overwrite: true);
    if (HostLaunchCore.CarryExecutableMode(sourceFile, target) && stats is not null) stats.ModesCarried++;
  }

  /// <summary>
  /// Existing entry that <paramref name="target"/> would collide with, or null.
  /// </summary>
  /// <remarks>
  /// <b>Why the directory is listed instead of probing the path.</b> On a case-insensitive file system
  /// <c>File.Exists("...\hostfxr.DLL")</c> returns <c>true</c> while the directory holds <c>hostfxr.dll</c>,
  /// so a bare existence probe cannot tell which spelling is on disk. A missing directory collapses to
  /// "no sibling".
  /// </remarks>
  static string FindExistingEntry(string target)
  {
    var dir = Path.GetDirectoryName(target);
    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
    var name = Path.GetFileName(target);
    foreach (var existing in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
      if (string.Equals(Path.GetFileName(existing), name, StringComparison.OrdinalIgnoreCase)) return existing;
    return null;
  }

  /// <summary>
  /// Exception type name, native error code (Win32 or a Win32-facility HRESULT), and HRESULT for the log.
  /// </summary>
  static string DescribeIoError(Exception ex)
    {
        // Win32Exception carries the native code directly; an HRESULT whose upper 16 bits are
        // 0x8007 wraps a Win32 code in its low 16 bits, e.g. 0x80070020 gives errno=32. Any other
        // exception reports errno=0.
        int code;
        if (ex is System.ComponentModel.Win32Exception win32)
            code = win32.NativeErrorCode;
        else if (unchecked((uint)ex.HResult >> 16) == 0x8007)
            code = ex.HResult & 0xFFFF;
        else
            code = 0;

        return ex.GetType().Name
           + " errno="   + code.ToString(System.Globalization.CultureInfo.InvariantCulture)
           + " hresult=0x" + ex.HResult.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    }

  // ------------------------------------------------------------------------------------------------
  // Single ownership predicate. The prefixes are spelled once here so routing and staging always use
  // the same rule (and its case-insensitivity).
  // ------------------------------------------------------------------------------------------------

  /// <summary>True when the pool treats <paramref name="fileName"/> as platform-owned (Framework branch). Case-insensitive.</summary>
  public static bool IsPlatformOwned(string fileName) =>
    fileName.StartsWith("Lorsalin.", StringComparison.OrdinalIgnoreCase) ||
    fileName.StartsWith("CR_", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// True when <paramref name="fileName"/> is a generated CR_* application assembly — a platform-prefixed
  /// name that is not itself a platform assembly (<c>Lorsalin.*</c>).
  /// </summary>
  public static bool IsGeneratedApplication(string fileName) =>
    fileName.StartsWith("CR_", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Binaries directory of an unpacked package: its <c>Binaries</c> subdirectory when present, else the
  /// unpack directory itself.
  /// </summary>
  public static string ResolveBinariesDir(string unpackDir)
  {
    var nested = Path.Combine(unpackDir, "Binaries");
    return Directory.Exists(nested) ? nested : unpackDir;
  }

  // ------------------------------------------------------------------------------------------------
  // APP-PACKAGE LAYOUT v2 — per-package top-level scope. NuGet packages no longer carry files at the
  // root. Their root content is exactly NugetLibs/** + runtimes/**; managed libraries belong under
  //   <nugets>/NugetLibs/**
  // while NuGet v3 platform/native files belong under
  //   <nugets>/runtimes/**
  // ------------------------------------------------------------------------------------------------

  /// <summary>
  /// Route a top-level NuGet package payload. The allowed subdirectories are preserved exactly.
  /// Anything other than zero or one <c>runtimes</c> directory and zero or one
  /// <c>NugetLibs</c> directory, and any top-level file, is refused before writing.
  /// </summary>
  public static IReadOnlyList<PoolPlacement> RouteNugetPackagePayload(string binariesDir, string nugetsRoot,
    string releaseVersion, Action<string> log = null, string sharedPoolBackupRoot = null)
  {
    // Empty framework and Dlls roots are passed on purpose: with packageOnly the validation skips
    // them, and the top-level file walk never runs, so neither path is ever combined or created.
    return RouteFrameworkPayload(binariesDir, string.Empty, string.Empty, nugetsRoot, releaseVersion, log,
      sharedPoolBackupRoot, packageOnly: true);
  }

  /// <summary>
  /// Route a top-level Framework/Core package payload. Only <c>runtimes/**</c> and
  /// <c>NugetLibs/**</c> are accepted as subdirectories; every other subdirectory is rejected before the
  /// pools are touched.
  /// Platform-owned top-level files go to <paramref name="frameworkDir"/>, all other top-level files to the
  /// shared <paramref name="dllsRoot"/> pool; generated CR_* application assemblies in the framework pool
  /// are additionally flagged for the log.
  /// </summary>
  /// <remarks>
  /// <b>Why preflight.</b> Before any pool directory is created, the payload's top-level directories are
  /// inventoried and the payload is refused with <see cref="PoolLayoutException"/> when any directory other
  /// than the routable libraries or runtimes remains, so an unexpected subtree never ships outside the ledger.
  /// </remarks>
  public static IReadOnlyList<PoolPlacement> RouteFrameworkPayload(
    string binariesDir,
    string frameworkDir,
    string dllsRoot,
    string nugetsRoot,
    string releaseVersion,
    Action<string> log = null,
    string sharedPoolBackupRoot = null,
    bool packageOnly = false)
  {
    // Validation runs before any enumeration, so a missing argument throws ArgumentException
    // without touching the disk.
    if (string.IsNullOrWhiteSpace(binariesDir)) throw new ArgumentException("binariesDir is required.", nameof(binariesDir));
    if (!packageOnly && string.IsNullOrWhiteSpace(frameworkDir)) throw new ArgumentException("frameworkDir is required.", nameof(frameworkDir));
    if (!packageOnly && string.IsNullOrWhiteSpace(dllsRoot)) throw new ArgumentException("dllsRoot is required.", nameof(dllsRoot));
    if (string.IsNullOrWhiteSpace(nugetsRoot)) throw new ArgumentException("nugetsRoot is required.", nameof(nugetsRoot));

    // The two payload subdirectory names are the routing contract and compare OrdinalIgnoreCase, so an
    // uppercase <c>Runtimes/**</c> on a case-sensitive volume is still routed rather than rejected.
    var runtimesLeaf = ResolveRuntimesLeaf(binariesDir, log);
    // The two resolved leaves are the only names the preflight below lets through; an aliased or
    // doubled spelling that was not chosen falls into the unexpected list and refuses the whole
    // payload.
    var nugetLibsLeaf = ResolveNugetLibsLeaf(binariesDir, log);

    // Preflight first, routing second. Everything below writes into the pools.
    var unexpectedTopSubtrees = Directory.EnumerateDirectories(binariesDir, "*", SearchOption.TopDirectoryOnly)
      .Select(Path.GetFileName)
      .Where(leaf => runtimesLeaf is null || !string.Equals(leaf, runtimesLeaf, StringComparison.Ordinal))
      .Where(leaf => nugetLibsLeaf is null || !string.Equals(leaf, nugetLibsLeaf, StringComparison.Ordinal))
      .ToList();
    // Thrown before any CreateDirectory call, so a refused payload leaves no empty pool
    // directories behind.
    if (unexpectedTopSubtrees.Count > 0)
    {
      var contract = packageOnly ? "NuGet package" : FrameworkCategoryName;
      throw new PoolLayoutException(
        $"{contract} payload carries {unexpectedTopSubtrees.Count} unexpected top-level " +
        $"{(unexpectedTopSubtrees.Count == 1 ? "subdirectory" : "subdirectories")}: " +
        $"{string.Join(", ", unexpectedTopSubtrees)}. Only '{RuntimesDirectoryName}' and " +
        $"'{NugetLibsDirectoryName}' are routable. Nothing was written.");
    }
    // Checked after the subdirectory guard and still before any write; a Framework payload may
    // carry top-level files, a NuGet package payload may not.
    if (packageOnly && Directory.EnumerateFiles(binariesDir, "*", SearchOption.TopDirectoryOnly).Any())
      throw new PoolLayoutException("A NuGet package payload may contain only NugetLibs/** and runtimes/**; top-level files are refused.");

    if (!packageOnly)
    {
      Directory.CreateDirectory(frameworkDir);
      Directory.CreateDirectory(dllsRoot);
    }
    // The nugets root is created for both payload kinds because RouteCore may write runtimes or
    // NugetLibs there either way.
    Directory.CreateDirectory(nugetsRoot);

    // Every routed placement, shared pools included. Kept here rather than returned from RouteCore: a
    // throw inside it loses its return value, and the placements already written — most importantly the
    // ones into the SHARED pools — are exactly what must be accounted for after a late failure.
    var placements = new List<PoolPlacement>();
    var stats = new CopyStats();

    try
    {
      // RouteCore appends to the caller-owned list as it goes, so on a throw the list holds
      // exactly the placements written so far and the rollback below can see them.
      RouteCore(
        binariesDir,
        frameworkDir,
        dllsRoot,
        nugetsRoot,
        releaseVersion,
        log,
        sharedPoolBackupRoot,
        placements,
        runtimesLeaf,
        nugetLibsLeaf,
        stats,
        packageOnly);
    }
    catch
    {
      // Roll back the shared-pool writes made before the throw. The real exception is rethrown either
      // way — a failed rollback never masks it.
      var undoFailures = UndoSharedPoolChanges(placements, log);
      // Undo failures are only logged; the bare throw that follows always rethrows the original
      // exception with its stack.
      if (undoFailures.Count > 0)
        log?.Invoke(
          $"[warn] route[{FrameworkCategoryName}]: routing failed AND {undoFailures.Count} shared-pool " +
          $"write(s) could not be undone; the pools are in a mixed state: {string.Join("; ", undoFailures)}");
      throw;
    }

    // Diverted placements went to the incoming directory, not a probe path, so they are counted
    // apart from "placed".
    var diverted = placements.Count(p => p.Action == PlacementAction.DivertedCollision);

    log?.Invoke(
      $"[pool] placed={placements.Count(p => p.Action != PlacementAction.DivertedCollision)} " +
      $"backed-up={placements.Count(p => !string.IsNullOrEmpty(p.BackupPath))} " +
      $"diverted={diverted} modes-carried={stats.ModesCarried}");

    if (diverted > 0)
      log?.Invoke($"[warn] route[{FrameworkCategoryName}]: {diverted} payload file(s) were NOT put into the shared pools " +
                 $"because a different file of the same assembly name already occupies the probe path. They are parked " +
                 $"under '{IncomingDirectoryPrefix}{releaseVersion}' and listed in the pool ledger as 'shared-pool-collision'. " +
                 $"The instance keeps the assembly it was already binding to; adopting the new one is a deliberate, " +
                 $"separate decision.");

    // Name the parked assemblies, so it is visible which of this release's assemblies are installed but
    // not in use. Report only here.
    var parkedAssemblyNames = placements
      .Where(p => p.Action == PlacementAction.DivertedCollision
        && p.RelativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
      .Select(p => Path.GetFileName(p.RelativePath))
      .ToList();
    // Only parked .dll files are named; parked non-dll files are counted in the earlier warning
    // but not listed here. At most ten names are shown, e.g. 13 parked gives ten names plus "...
    // (+3 more)".
    if (parkedAssemblyNames.Count > 0)
    {
      var preview = string.Join(", ", parkedAssemblyNames.Take(10));
      if (parkedAssemblyNames.Count > 10) preview += $", ... (+{parkedAssemblyNames.Count - 10} more)";
      log?.Invoke(
        $"route[{FrameworkCategoryName}]: WARNING {parkedAssemblyNames.Count} assembly(ies) parked under " +
        $"'{IncomingDirectoryPrefix}{releaseVersion}' and are NOT on any probe path: {preview}. " +
        $"The instance will keep loading the copies already in the pool, so this release's version of each of " +
        $"these is INSTALLED BUT NOT IN USE.");
    }

    return placements;
  }

  /// <summary>
  /// Runtimes payload leaf, tolerating a casing drift between the writer and this consumer.
  /// Exact <see cref="RuntimesDirectoryName"/> wins; otherwise the first OrdinalIgnoreCase match is
  /// adopted with a [warn]. When both spellings exist, the exact one is routed and the other is left
  /// to the unexpected-subdirectory guard.
  /// </summary>
  private static string ResolveRuntimesLeaf(string binariesDir, Action<string> log)
  {
    string exact = null;
    string aliased = null;
    foreach (var dir in Directory.EnumerateDirectories(binariesDir, "*", SearchOption.TopDirectoryOnly))
    {
      var name = Path.GetFileName(dir);
      // Entries whose name differs from the contract name by more than case are skipped here and
      // left to the preflight guard.
      if (string.IsNullOrEmpty(name) || !string.Equals(name, RuntimesDirectoryName, StringComparison.OrdinalIgnoreCase))
        continue;
      // The exact spelling is remembered whenever seen; of several case variants only the first
      // enumerated one is kept, and enumeration order is not defined by the file system.
      if (string.Equals(name, RuntimesDirectoryName, StringComparison.Ordinal)) exact = name;
      else if (aliased is null) aliased = name;
    }

    if (exact is not null)
    {
      if (aliased is not null && log is not null)
        log(
          $"[warn] runtimes payload carries BOTH '{exact}' and '{aliased}'; routing '{exact}' — " +
          $"'{aliased}' will be rejected by the unexpected-subdirectory guard rather than dropped.");
      // The exact spelling wins even when a variant was found; the variant is not merged and makes
      // the preflight refuse the payload.
      return exact;
    }

    if (aliased is not null)
    {
      log?.Invoke(
        $"[warn] runtimes payload directory '{aliased}' differs in case from " +
        $"'{RuntimesDirectoryName}' — using '{aliased}'.");
      return aliased;
    }

    log?.Invoke("[info] runtimes payload not present");
    // Null means "no such subtree" and both the preflight and RouteCore treat it as allowed, not
    // as an error.
    return null;
  }

  /// <inheritdoc cref="ResolveRuntimesLeaf"/>
  private static string ResolveNugetLibsLeaf(string binariesDir, Action<string> log)
  {
    string exact = null;
    string aliased = null;
    foreach (var dir in Directory.EnumerateDirectories(binariesDir, "*", SearchOption.TopDirectoryOnly))
    {
      var name = Path.GetFileName(dir);
      if (string.IsNullOrEmpty(name) || !string.Equals(name, NugetLibsDirectoryName, StringComparison.OrdinalIgnoreCase))
        continue;
      // Same exact-over-alias rule as the runtimes resolver, applied to the NugetLibs name.
      if (string.Equals(name, NugetLibsDirectoryName, StringComparison.Ordinal)) exact = name;
      else if (aliased is null) aliased = name;
    }

    if (exact is not null)
    {
      if (aliased is not null && log is not null)
        log(
          $"[warn] NugetLibs payload carries BOTH '{exact}' and '{aliased}'; routing '{exact}' — " +
          $"'{aliased}' will be rejected by the unexpected-subdirectory guard rather than dropped.");
      return exact;
    }

    if (aliased is not null)
    {
      log?.Invoke(
        $"[warn] NugetLibs payload directory '{aliased}' differs in case from " +
        $"'{NugetLibsDirectoryName}' — using '{aliased}'.");
      return aliased;
    }

    log?.Invoke("[info] NugetLibs payload not present");
    return null;
  }

  /// <summary>
  /// Writes into the pools in the order runtimes, NugetLibs, top-level files; every placement is
  /// appended to the caller's list immediately after its copy so a later throw still leaves it
  /// recorded for undo.
  /// </summary>
  private static void RouteCore(
    string binariesDir,
    string frameworkDir,
    string dllsRoot,
    string nugetsRoot,
    string releaseVersion,
    Action<string> log,
    string sharedPoolBackupRoot,
    List<PoolPlacement> placements,
    string runtimesLeaf,
    string nugetLibsLeaf,
    CopyStats stats,
    bool packageOnly)
  {

    // 1) NuGet runtimes subtree — preserved verbatim under <nugets>\runtimes\.
    //    A missing subdirectory is not an error (the package may ship without native runtimes).
    if (runtimesLeaf is not null)
    {
      var runtimesDir = Path.Combine(binariesDir, runtimesLeaf);
      // The destination always uses the canonical "runtimes" spelling even when the payload used a
      // case variant, so the pool never gains a second differently-cased subtree.
      var runtimesDest = Path.Combine(nugetsRoot, RuntimesDirectoryName);
      Directory.CreateDirectory(runtimesDest);
      var fileCount = 0;
      foreach (var file in Directory.EnumerateFiles(runtimesDir, "*", SearchOption.AllDirectories))
      {
        // The relative path keeps the payload's nested layout, e.g. "win-x64/native/x.dll" lands
        // at <nugets>/runtimes/win-x64/native/x.dll.
        var rel = Path.GetRelativePath(runtimesDir, file);
        placements.Add(PlaceIntoSharedPool(
          file,
          runtimesDest,
          rel,
          nugetsRoot,
          PoolDestination.NugetsRuntimes,
          Path.Combine(RuntimesDirectoryName, rel),
          releaseVersion,
          sharedPoolBackupRoot,
          "Nugets",
          log,
          stats));
        fileCount++;
      }
      log?.Invoke($"route[{FrameworkCategoryName}]: {fileCount} file(s) from '{runtimesLeaf}/**' -> {runtimesDest}");
    }

    // 2) NuGet libraries for dependency packages, preserved verbatim under <nugets>\NugetLibs\.
    if (nugetLibsLeaf is not null)
    {
      var nugetLibsDir = Path.Combine(binariesDir, nugetLibsLeaf);
      // Canonical "NugetLibs" spelling for the destination, for the same reason as the runtimes
      // subtree.
      var nugetLibsDest = Path.Combine(nugetsRoot, NugetLibsDirectoryName);
      Directory.CreateDirectory(nugetLibsDest);
      var fileCount = 0;
      foreach (var file in Directory.EnumerateFiles(nugetLibsDir, "*", SearchOption.AllDirectories))
      {
        var rel = Path.GetRelativePath(nugetLibsDir, file);
        placements.Add(PlaceIntoSharedPool(
          file,
          nugetLibsDest,
          rel,
          nugetsRoot,
          PoolDestination.NugetsLibs,
          Path.Combine(NugetLibsDirectoryName, rel),
          releaseVersion,
          sharedPoolBackupRoot,
          NugetLibsPoolLabel,
          log,
          stats));
        fileCount++;
      }
      log?.Invoke($"route[{FrameworkCategoryName}]: {fileCount} file(s) from '{nugetLibsLeaf}/**' -> {nugetLibsDest}");
    }

    // 3) FRAMEWORK package top-level: platform-owned files and markers to the framework pool, everything
    //    else to the shared Dlls pool. A NuGet package payload has no top-level files.
    var frameworkCount = 0;
    var foreignCount = 0;
    var generatedAppNames = new List<string>();
    // A package payload gets an empty sequence here; the preflight has already refused one with
    // top-level files.
    var topFiles = packageOnly
      ? Array.Empty<string>()
      : Directory.EnumerateFiles(binariesDir, "*", SearchOption.TopDirectoryOnly);
    foreach (var file in topFiles)
    {
      var fileName = Path.GetFileName(file);
      // The version marker rides with the platform-owned files into the framework pool, not into
      // Dlls.
      if (IsPlatformOwned(fileName) || IsPoolResidentMarker(fileName))
      {
        string flag = null;
        // CR_* files still go to the framework pool; the flag only marks them for the ledger and
        // the warning below.
        if (IsGeneratedApplication(fileName))
        {
          flag = FlagGeneratedAppInFrameworkPool;
          generatedAppNames.Add(fileName);
        }

        var target = Path.Combine(frameworkDir, fileName);
        // Framework-pool copies overwrite without a backup and are always recorded as Added, and
        // their Framework destination is excluded from UndoSharedPoolChanges, so a rollback leaves
        // them in place.
        CopyWithMode(file, target, stats);
        placements.Add(new PoolPlacement(
          RelativePath: fileName,
          TargetPath: target,
          Destination: PoolDestination.Framework,
          Category: FrameworkCategoryName,
          ReleaseVersion: releaseVersion,
          Flag: flag,
          Action: PlacementAction.Added,
          BackupPath: null,
          CollidedWith: null));
        frameworkCount++;
      }
      else
      {
        placements.Add(PlaceIntoSharedPool(
          file,
          dllsRoot,
          fileName,
          dllsRoot,
          PoolDestination.Dlls,
          fileName,
          releaseVersion,
          sharedPoolBackupRoot,
          "Dlls",
          log,
          stats));
        foreignCount++;
      }
    }

    log?.Invoke($"route[{FrameworkCategoryName}]: {frameworkCount} platform-owned -> {frameworkDir}; "
      + $"{foreignCount} foreign -> {dllsRoot}");

    if (generatedAppNames.Count > 0)
      log?.Invoke($"[warn] route[{FrameworkCategoryName}]: {generatedAppNames.Count} generated-application "
        + $"{(generatedAppNames.Count == 1 ? "assembly" : "assemblies")} placed in the framework pool "
        + $"({string.Join(", ", generatedAppNames)}). A CR_* assembly here can collide with the same "
        + $"types shipped by an installed application. Flagged as '{FlagGeneratedAppInFrameworkPool}' in the pool ledger.");
  }

  /// <summary>
  /// Place one payload file under a SHARED pool root, deciding overwrite vs collision.
  /// <remarks>
  /// A payload file shipped under a path spelled differently from the one the runtime probes would
  /// otherwise get its own directory entry <b>beside</b> the pool's copy: the probe would still bind the
  /// pooled file and the payload copy would be installed but unused. A drifted same-named copy is
  /// detected the same way.
  /// </remarks>
  /// </summary>
  static PoolPlacement PlaceIntoSharedPool(
    string sourceFile,
    string destDirRoot,
    string relativeInDest,
    string collisionScanRoot,
    PoolDestination destination,
    string ledgerRelativePath,
    string releaseVersion,
    string backupRoot,
    string poolLabel,
    Action<string> log,
    CopyStats stats = null)
  {
    // Relative paths are kept verbatim under the destination root; only the simple name drives the
    // rival search.
    var target = Path.Combine(destDirRoot, relativeInDest);
    var fileName = Path.GetFileName(relativeInDest);

    // ---- Probe precedence ------------------------------------------------
    // Only candidates on a runtime probe path are checked, and only against another file of the same
    // simple name on a probe path: .NET deduplicates by SIMPLE NAME and the first match wins. Plain
    // resources, data and content that no probe path can request are placed against the exact target only.
    if (IsManagedProbeCandidate(relativeInDest, poolLabel))
    {
      // The rival search covers the whole scan root, so a same-named .dll in another probe-visible
      // subdirectory diverts this copy even though the exact target is free.
      var rival = FindRivalInPool(collisionScanRoot, fileName, target, poolLabel);
      if (rival is not null)
      {
        // NEVER replaced: an instance already bound to the pooled file under a different path would
        // otherwise get a second copy of the same type loaded. The new build is parked beside the pool
        // root for deliberate adoption instead.
        var parked = Path.Combine(Path.Combine(collisionScanRoot, IncomingDirectoryPrefix + Sanitize(releaseVersion)), relativeInDest);
        Directory.CreateDirectory(Path.GetDirectoryName(parked)!);
        // A parked copy overwrites any earlier parked copy of the same release at that path; the
        // pooled rival is never touched.
        CopyWithMode(sourceFile, parked, stats);

        log?.Invoke($"[warn] shared-pool collision [{poolLabel}]: '{fileName}' already present as " +
                   $"'{rival}'; payload copy parked at '{parked}' and NOT added to the probe path.");

        // No backup is recorded because nothing in the pool was replaced; undo deletes the parked
        // file only.
        return new PoolPlacement(
          RelativePath: ledgerRelativePath,
          TargetPath: parked,
          Destination: destination,
          Category: FrameworkCategoryName,
          ReleaseVersion: releaseVersion,
          Flag: FlagSharedPoolCollision,
          Action: PlacementAction.DivertedCollision,
          BackupPath: null,
          CollidedWith: rival);
      }
    }

    // The parent directory is created before the existence check so a missing subtree counts as
    // "no existing entry" rather than failing.
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);

    // A write over an existing path must also catch a differently SPELLED entry: on a case-insensitive
    // file system two paths that differ only in case name the SAME file. The destination is
    // normalised to the entry already there, so the overwrite and its backup name one path.
    var matchedPath = FindExistingEntry(target);
    string backupPath = null;
    var action = PlacementAction.Added;

    if (matchedPath is not null)
    {
      // Overwrite. Case-only drift is normalised to the path the file system already has; a second file
      // with the payload's simple name would be a probe-visible duplicate.
      action = PlacementAction.Overwritten;
      // Differing only by case on a case-insensitive volume: the target is redirected to the
      // existing spelling so the backup, the copy and the ledger all name the one real file.
      if (!string.Equals(matchedPath, target, PathComparison))
      {
        log?.Invoke($"[warn] shared-pool case drift [{poolLabel}]: payload '{fileName}' matches existing " +
                   $"'{Path.GetFileName(matchedPath)}' at '{matchedPath}'; overwriting that entry instead of " +
                   $"writing a second file with the same simple name.");
        target = matchedPath;
      }

      // Without a backup root the overwrite still happens but is recorded with no BackupPath,
      // which UndoSharedPoolChanges later reports as a failure for that item.
      if (!string.IsNullOrWhiteSpace(backupRoot))
      {
        backupPath = Path.Combine(backupRoot, poolLabel, relativeInDest);
        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
        // The backup is taken from the existing entry before the payload copy below replaces it;
        // reversing these two steps would back up the new bytes.
        CopyWithMode(matchedPath, backupPath, null);
      }
    }

    CopyWithMode(sourceFile, target, stats);

    // targetPath is what ACTUALLY changed — after case normalisation that is the entry's own path,
    // not the payload's. The ledger must not name a file the copy bypassed.
    return new PoolPlacement(
      RelativePath: ledgerRelativePath,
      TargetPath: target,
      Destination: destination,
      Category: FrameworkCategoryName,
      ReleaseVersion: releaseVersion,
      Flag: null,
      Action: action,
      BackupPath: backupPath,
      CollidedWith: null);
  }

  /// <summary>
  /// True for a <c>.dll</c> the runtime can probe by simple name: every <c>.dll</c> in the shared Dlls
  /// pool, none in the NugetLibs pool, and elsewhere only a <c>.dll</c> under a <c>lib</c> path segment.
  /// </summary>
  static bool IsManagedProbeCandidate(string relativePath, string poolLabel)
  {
    // Non-dll files are never probe candidates, so resources and native payloads never divert.
    if (!relativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
      return false;
    if (string.Equals(poolLabel, "Dlls", PathComparison))
      return true;
    if (string.Equals(poolLabel, NugetLibsPoolLabel, PathComparison))
      return false;
    // Outside Dlls and NugetLibs, a .dll counts only when some path segment is exactly "lib" under
    // the path comparison, e.g. "lib/net8.0/a.dll" yes, "runtimes/win-x64/native/a.dll" no.
    return relativePath
      .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
      .Any(s => string.Equals(s, "lib", PathComparison));
  }

  /// <summary>
  /// An existing pool file with the same simple name on a probe path but NOT the exact probe target.
  /// Files already parked under an incoming directory and files no probe path can request are ignored.
  /// </summary>
  static string FindRivalInPool(string poolRoot, string fileName, string target, string poolLabel)
  {
    if (!Directory.Exists(poolRoot))
      return null;
    foreach (var candidate in Directory.EnumerateFiles(poolRoot, "*", SearchOption.AllDirectories))
    {
      // The exact target is skipped because replacing it is an ordinary overwrite, not a
      // collision.
      if (!string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase)
          || string.Equals(candidate, target, PathComparison))
        continue;
      var rel = Path.GetRelativePath(poolRoot, candidate);
      // Files already parked under any _incoming- directory are not rivals, so a second run of the
      // same release does not collide with its own earlier parked copies.
      if (rel.StartsWith(IncomingDirectoryPrefix, PathComparison))
        continue;
      if (IsManagedProbeCandidate(rel, poolLabel))
        return candidate;
    }
    return null;
  }

  /// <summary>
  /// Reversal of a routing pass's shared-pool changes (NuGet runtimes, NugetLibs and Dlls), newest first.
  /// </summary>
  /// <remarks>
  /// <para><b>Semantics per action.</b>
  /// <see cref="PlacementAction.Overwritten"/> restores the recorded <see cref="PoolPlacement.BackupPath"/>
  /// with the same mode-carrying copy that wrote it; without a backup the item is reported as a failure.
  /// <see cref="PlacementAction.Added"/> and <see cref="PlacementAction.DivertedCollision"/> delete the
  /// destination this pass wrote.</para>
  ///
  /// <para>A step that cannot put a destination back is reported in the returned list, so callers can
  /// fold it into their failure message instead of pretending the pools are clean.</para>
  /// </remarks>
  public static IReadOnlyList<string> UndoSharedPoolChanges(
    IEnumerable<PoolPlacement> placements,
    Action<string> log = null)
  {
    var failures = new List<string>();
    // Only shared-pool destinations are undone, newest first, so when one target was written twice
    // the earliest backup is restored last and wins.
    foreach (var placement in placements
      .Where(p => p.Destination is PoolDestination.NugetsRuntimes or PoolDestination.NugetsLibs or PoolDestination.Dlls)
      .Reverse())
    {
      try
      {
        switch (placement.Action)
        {
          case PlacementAction.Overwritten:
            // A missing backup file is reported rather than thrown, so the loop continues with the
            // remaining placements.
            if (!string.IsNullOrWhiteSpace(placement.BackupPath) && File.Exists(placement.BackupPath))
              CopyWithMode(placement.BackupPath, placement.TargetPath, null);
            else
              failures.Add($"{placement.TargetPath} (overwritten with no backup)");
            break;
          case PlacementAction.Added:
          case PlacementAction.DivertedCollision:
            // A DivertedCollision target is the parked copy, so deleting it never removes the
            // pooled rival. Empty parent directories created by the pass are left behind.
            if (File.Exists(placement.TargetPath)) File.Delete(placement.TargetPath);
            break;
        }
      }
      catch (Exception ex)
      {
        // Any exception per item is captured and the loop goes on; one failing file never stops
        // the rest of the rollback.
        failures.Add($"{placement.TargetPath} ({ex.Message})");
      }
    }

    log?.Invoke(failures.Count == 0
      ? "shared pools restored to their pre-apply state"
      : $"[warn] shared-pool restore incomplete: {failures.Count} item(s) could not be undone");
    return failures;
  }

  // ------------------------------------------------------------------------------------------------
  // Host-owned directories
  // ------------------------------------------------------------------------------------------------

  /// <summary>
  /// Deploy a payload directory with restore-below-payload semantics.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Restore the backup first, then overlay the payload, and <b>retain everything else</b>: files the new
  /// build stopped shipping and operator-owned content that is not in the payload are kept and recorded as
  /// retained. Preserved configuration files keep their installed bytes.
  /// </para>
  /// <para>
  /// Only with <c>purgeManagedNotInPayload=true</c> are managed files (<c>.dll</c>/<c>.pdb</c>) that the
  /// payload no longer ships deleted. A stale file that cannot be removed (a running process holds it)
  /// stays, eligible for local assembly resolution, and is logged, never silenced.
  /// </para>
  /// </remarks>
  public static IReadOnlyList<PoolPlacement> DeployHostDir(
    string binariesDir,
    string targetDir,
    string backupPath,
    string category,
    string releaseVersion,
    Action<string> log = null,
    bool purgeManagedNotInPayload = false)
  {
    if (string.IsNullOrWhiteSpace(binariesDir)) throw new ArgumentException("binariesDir is required.", nameof(binariesDir));
    if (string.IsNullOrWhiteSpace(targetDir)) throw new ArgumentException("targetDir is required.", nameof(targetDir));

    Directory.CreateDirectory(targetDir);

    var stats = new CopyStats();
    if (!string.IsNullOrWhiteSpace(backupPath) && Directory.Exists(backupPath))
    {
      // Restoring the backup first means the payload overlay below wins for every file it ships,
      // and the backup supplies everything it no longer ships.
      CopyTreeOverwrite(backupPath, targetDir, stats);
      log?.Invoke($"deploy[{category}]: restored {backupPath} -> {targetDir}; payload will be overlaid on top");
    }

    // SNAPSHOT the preserved configuration BEFORE the overlay, not after it: taken after, it could only
    // ever recapture the payload's own file.
    var configSnapshot = SnapshotConfigFiles(targetDir, log);

    // The retained-residue query uses the RESTORED tree, before the payload lands, so absent means
    // absent-from-previous-install.
    var preexisting = Directory.Exists(targetDir)
      ? Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(targetDir, f))
        .ToHashSet(StringComparer.OrdinalIgnoreCase)
      : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Whether the target held ANY preserved-shape file BEFORE the payload lands: an empty set is a first
    // install, while a non-empty set with an empty snapshot means the snapshot itself failed.
    var configPresentBeforePayload = preexisting.Any(IsPreservedConfigFile);

    var placements = new List<PoolPlacement>();
    foreach (var file in Directory.EnumerateFiles(binariesDir, "*", SearchOption.AllDirectories))
    {
      var rel = Path.GetRelativePath(binariesDir, file);
      var target = Path.Combine(targetDir, rel);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      CopyWithMode(file, target, stats);
      // Every payload file is struck from the residue set, leaving only files the previous install
      // had and this payload lacks.
      preexisting.Remove(rel);
      placements.Add(new PoolPlacement(
        RelativePath: rel,
        TargetPath: target,
        Destination: PoolDestination.HostDirectory,
        Category: category,
        ReleaseVersion: releaseVersion,
        Flag: null,
        Action: PlacementAction.Added,
        BackupPath: null,
        CollidedWith: null));
    }

    // RESTORE, NEVER REPLACE: after the payload is down, every preserved config file goes back to ITS
    // OWN installed bytes, or the operator's edits are lost on upgrades.
    RestoreConfigFiles(targetDir, configSnapshot, configPresentBeforePayload, log);
    // Captured before residue entries are added, so this counts payload copies only.
    var carriedOverCount = placements.Count;

    // Files from the previous install that the payload no longer ships: managed ones are purged when
    // asked to, everything else (and anything that cannot be deleted) is retained and recorded.
    var retainedCount = 0;
    var purgedCount = 0;
    var purgeFailures = 0;
    foreach (var rel in preexisting)
    {
      var target = Path.Combine(targetDir, rel);
      var isManaged = rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
        || rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase);

      // Preserved config files are never purged, even if their name also ends in .dll or .pdb.
      if (purgeManagedNotInPayload && isManaged && !IsPreservedConfigFile(rel))
      {
        try
        {
          // A file already gone still counts as purged and is recorded as Removed.
          if (File.Exists(target)) File.Delete(target);
          placements.Add(new PoolPlacement(
            RelativePath: rel,
            TargetPath: target,
            Destination: PoolDestination.HostDirectory,
            Category: category,
            ReleaseVersion: releaseVersion,
            Flag: FlagPurgedNotInPayload,
            Action: PlacementAction.Removed,
            BackupPath: null,
            CollidedWith: null));
          purgedCount++;
          // Skips the retained record below; on a failed delete control falls through so the file
          // is recorded as retained instead.
          continue;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
          purgeFailures++;
          log?.Invoke(
            $"[warn] deploy[{category}]: could not purge '{rel}': {DescribeIoError(ex)}. " +
            $"Kept and reported as retained.");
        }
      }

      // Retained residue is recorded as Added with the retained flag, so the ledger still lists it
      // as present on disk.
      placements.Add(new PoolPlacement(
        RelativePath: rel,
        TargetPath: target,
        Destination: PoolDestination.HostDirectory,
        Category: category,
        ReleaseVersion: releaseVersion,
        Flag: FlagRetainedNotInPayload,
        Action: PlacementAction.Added,
        BackupPath: null,
        CollidedWith: null));
      retainedCount++;
    }

    log?.Invoke($"deploy[{category}]: {carriedOverCount} from payload, {retainedCount} retained from the " +
               $"previous install, {purgedCount} purged (not in payload), " +
               $"{configSnapshot.Count} config file(s) preserved, " +
               $"{stats.ModesCarried} executable mode(s) carried");

    if (purgeFailures > 0)
      log?.Invoke(
        $"[warn] deploy[{category}]: {purgeFailures} stale managed file(s) could not be deleted " +
        $"and remain in the host directory. They stay eligible for local assembly resolution, " +
        $"so a stale copy may still win over the pooled one.");

    return placements;
  }

  /// <summary>
  /// The preserved-path class: root <c>web.config</c>, any <c>*.config</c>, and any
  /// <c>appsettings*.json</c>.
  /// </summary>
  public static bool IsPreservedConfigFile(string path)
  {
    var fileName = Path.GetFileName(path);
    if (string.Equals(fileName, "web.config", StringComparison.OrdinalIgnoreCase))
      return true;
    // Any .config file is preserved wherever it sits in the tree, so web.config below the root is
    // covered too; a name ending in .runtimeconfig.json cannot also end in .config, so that
    // exclusion never changes the result.
    if (fileName.EndsWith(".config", StringComparison.OrdinalIgnoreCase)
        && !fileName.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
      return true;
    // Covers appsettings.json and variants such as appsettings.Production.json.
    return fileName.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase)
      && fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Back up every preserved config file under <paramref name="targetDir"/> by reading its bytes into memory BEFORE
  /// the payload overlay (<see cref="RestoreConfigFiles"/> writes them back after).
  /// </summary>
  /// <remarks>
  /// A file that cannot be read is left OUT of the snapshot, so the payload's copy survives the overlay;
  /// the count of such files is logged rather than hidden.
  /// </remarks>
  static Dictionary<string, byte[]> SnapshotConfigFiles(string targetDir, Action<string> log)
  {
    // Keys are relative paths compared case-insensitively, matching the residue set in
    // DeployHostDir.
    var snapshot = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    if (!Directory.Exists(targetDir)) return snapshot;

    var unreadable = 0;
    foreach (var file in Directory.EnumerateFiles(targetDir, "*", SearchOption.AllDirectories))
    {
      if (!IsPreservedConfigFile(file)) continue;
      var rel = Path.GetRelativePath(targetDir, file);
      try
      {
        // Whole files are held in memory until the restore; a failed read skips only that file.
        snapshot[rel] = File.ReadAllBytes(file);
      }
      catch (Exception ex)
      {
        unreadable++;
        log?.Invoke($"[config] snapshot skipped '{rel}': {DescribeIoError(ex)}");
      }
    }

    if (unreadable > 0)
      log?.Invoke(
        $"[warn] config snapshot incomplete: {unreadable} of {unreadable + snapshot.Count} preserved config " +
        $"file(s) could not be read; the payload's copy of each will survive this deploy.");

    return snapshot;
  }

  /// <summary>
  /// Write the pre-overlay snapshot back.
  /// </summary>
  static void RestoreConfigFiles(
    string targetDir,
    Dictionary<string, byte[]> snapshot,
    bool configPresentBeforePayload,
    Action<string> log)
  {
    // An empty snapshot writes nothing, so the payload's config stays; the flag only decides
    // whether to warn.
    if (snapshot.Count == 0)
    {
      // When the target held preserved-shape files BEFORE the payload landed, an empty snapshot means
      // the snapshot itself failed — flagged as its own condition rather than as a first install.
      if (configPresentBeforePayload)
        log?.Invoke(
          "[warn] 0 config file(s) preserved — payload config will win. The target directory does hold " +
          "preserved-shape config files, so this is a snapshot failure, not an empty instance.");

      return;
    }

    foreach (var kv in snapshot)
    {
      var target = Path.Combine(targetDir, kv.Key);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      // Written back at the same relative path, replacing whatever the overlay put there.
      File.WriteAllBytes(target, kv.Value);
    }
  }

  public static void CopyTreeOverwrite(string source, string dest) => CopyTreeOverwrite(source, dest, stats: null);

  static void CopyTreeOverwrite(string source, string dest, CopyStats stats)
  {
    Directory.CreateDirectory(dest);

    // Compute each target from the SOURCE root rather than walking the destination: the destination may
    // be a reparse point, and enumerating THROUGH it would reach files outside the intended tree.
    foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
    {
      var targetRel = Path.GetRelativePath(source, dir);
      // Empty source directories are recreated too, which the file loop alone would skip.
      Directory.CreateDirectory(Path.Combine(dest, targetRel));
    }

    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
      var rel = Path.GetRelativePath(source, file);
      var target = Path.Combine(dest, rel);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      CopyWithMode(file, target, stats);
    }
  }

  // ------------------------------------------------------------------------------------------------
  // Ledger
  // ------------------------------------------------------------------------------------------------

  /// <summary>
  /// Write the consolidated pool-manifest ledger.
  /// </summary>
  /// <remarks>
  /// The ledger is written into <paramref name="versionCurrentRoot"/> and replaces any earlier ledger
  /// there. Nothing is written when no root is given.
  /// </remarks>
  public static void WriteLedger(string versionCurrentRoot, IEnumerable<PoolPlacement> placements, Action<string> log = null)
  {
    if (string.IsNullOrWhiteSpace(versionCurrentRoot)) return;

    var ledgerPath = Path.Combine(versionCurrentRoot, LedgerFileName);

    // One placement per TARGET. A file that one route added and a later route overwrote would otherwise
    // appear twice, while the file system holds one file. Last write wins, because that is what the
    // disk shows.
    var owned = new Dictionary<string, PoolPlacement>(StringComparer.OrdinalIgnoreCase);
    // Keyed by target path case-insensitively; a later placement for the same target replaces the
    // earlier one, so e.g. Added then Overwritten leaves one Overwritten entry.
    foreach (var placement in placements) owned[placement.TargetPath] = placement;

    var sb = new StringBuilder();
    // The JSON is built by hand with JsonEscape; enum names are written unescaped because they
    // contain no characters needing escape.
    sb.Append("{\n  \"schema\": \"lorsalin.instance.pool-ledger@1\",\n");
    sb.Append("  \"updatedUtc\": \"")
      .Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture))
      .Append("\",\n  \"placements\": [\n");

    var first = true;
    foreach (var placement in owned.Values)
    {
      if (!first) sb.Append(",\n");
      first = false;
      sb.Append("    { \"file\": \"").Append(JsonEscape(placement.RelativePath)).Append("\"")
        .Append(", \"target\": \"").Append(JsonEscape(placement.TargetPath)).Append("\"")
        .Append(", \"pool\": \"").Append(placement.Destination.ToString()).Append("\"")
        .Append(", \"category\": \"").Append(JsonEscape(placement.Category)).Append("\"")
        .Append(", \"release\": \"").Append(JsonEscape(placement.ReleaseVersion)).Append("\"")
        .Append(", \"action\": \"").Append(placement.Action.ToString()).Append("\"");
      if (!string.IsNullOrEmpty(placement.Flag))
        sb.Append(", \"flag\": \"").Append(JsonEscape(placement.Flag)).Append("\"");
      if (!string.IsNullOrEmpty(placement.CollidedWith))
        sb.Append(", \"collidedWith\": \"").Append(JsonEscape(placement.CollidedWith)).Append("\"");
      sb.Append(" }");
    }

    sb.Append("\n  ]\n}\n");

    Directory.CreateDirectory(versionCurrentRoot);
    // UTF-8 without a byte-order mark; the file is replaced whole rather than appended.
    File.WriteAllText(ledgerPath, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    log?.Invoke($"ledger: {owned.Count} placement(s) written to {ledgerPath}");
  }

  static string JsonEscape(string value)
  {
    var sb = new StringBuilder(value.Length + 8);
    foreach (var ch in value)
    {
      switch (ch)
      {
        case '"': sb.Append("\\\""); break;
        case '\\': sb.Append("\\\\"); break;
        case '\n': sb.Append("\\n"); break;
        case '\r': sb.Append("\\r"); break;
        case '\t': sb.Append("\\t"); break;
        default:
          if (ch < 0x20)
            sb.Append("\\u").Append(((int)ch).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
          else
            sb.Append(ch);
          break;
      }
    }
    return sb.ToString();
  }

  /// <summary>
  /// Mutable counter bag shared across one route call's copies.
  /// </summary>
  sealed class CopyStats
  {
    /// <summary>
    /// A public field so callers can increment it in place; one instance is shared by every copy in
    /// a single route or deploy call.
    /// </summary>
    public int ModesCarried;
  }
}
