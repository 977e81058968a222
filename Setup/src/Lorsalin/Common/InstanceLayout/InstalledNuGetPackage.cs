namespace Lorsalin.Common.InstanceLayout;

/// <summary>
/// One <c>NugetLibs/&lt;id&gt;/&lt;version&gt;/</c> directory of the versioned store, with its top-level
/// libraries and, when <c>NugetPkgs/</c> holds it, the stored <c>.nupkg</c> (and its sha256 when hashed).
/// </summary>
public sealed record InstalledNuGetPackage(
    string Id,
    string Version,
    string VersionDirectory,
    IReadOnlyList<string> LibraryFiles,
    string? PackagePath,
    string? PackageHash);
