using System.IO.Compression;
using Lorsalin.Common.InstanceLayout;
using Setup.Core.Errors;

namespace Setup.Core.Install;

/// <summary>
/// Lays the framework's NuGet packages into the instance's versioned store:
/// <c>Nugets/NugetPkgs/{Id}.{Version}.nupkg</c> and the selected <c>lib/{tfm}/</c> content under
/// <c>Nugets/NugetLibs/{Id}/{Version}/</c> — the tree <see cref="InstalledNuGetInventory"/> and the
/// deployer's Web gate read. Versions coexist: other versions of an id are never touched.
/// </summary>
internal static class FrameworkNuGetPayloadInstaller
{
    /// <summary>
    /// Installs every package of <paramref name="packages"/> from <paramref name="packageDir"/>. With
    /// <paramref name="cleanDirectories"/> an existing version directory is emptied first, so no file of
    /// an earlier copy of the same version survives.
    /// </summary>
    public static void Install(
        string packageDir,
        string nugetsRoot,
        IReadOnlyList<FrameworkManifestNuGetPackage> packages,
        IProgress<string>? progress,
        bool cleanDirectories)
    {
        var pkgsRoot = Path.Combine(nugetsRoot, "NugetPkgs");
        var libsRoot = Path.Combine(nugetsRoot, InstancePoolRouter.NugetLibsDirectoryName);
        Directory.CreateDirectory(pkgsRoot);
        foreach (var package in packages)
        {
            var fileName = package.Id + "." + package.Version + ".nupkg";
            var source = Directory.Exists(packageDir)
                ? Directory.EnumerateFiles(packageDir, "*.nupkg").FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase))
                : null;
            if (source is null)
            {
                throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                    $"Framework package declares '{package.Id}' {package.Version}, but '{fileName}' is not in '{packageDir}'.");
            }

            var versionDir = Path.Combine(libsRoot, package.Id, package.Version);
            if (cleanDirectories && Directory.Exists(versionDir)) Directory.Delete(versionDir, recursive: true);
            Directory.CreateDirectory(versionDir);
            File.Copy(source, Path.Combine(pkgsRoot, fileName), overwrite: true);

            var files = 0;
            using (var zip = ZipFile.OpenRead(source))
            {
                var tfm = NuGetPayloadLayout.SelectTargetFramework(zip.Entries
                    .Select(e => e.FullName.Split('/'))
                    .Where(p => p.Length >= 3 && p[0].Equals("lib", StringComparison.OrdinalIgnoreCase))
                    .Select(p => p[1]).Distinct(StringComparer.OrdinalIgnoreCase));
                var prefix = "lib/" + tfm + "/";
                var root = Path.GetFullPath(versionDir) + Path.DirectorySeparatorChar;
                foreach (var entry in zip.Entries)
                {
                    if (tfm is null || entry.Name.Length == 0
                        || !entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName[prefix.Length..]));
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                    {
                        throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                            $"Package '{package.Id}' entry '{entry.FullName}' would land outside '{versionDir}'.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                    files++;
                }
            }

            var outcome = files > 0 ? NuGetPackageOutcome.Installed : NuGetPackageOutcome.StoredWithoutLibraries;
            progress?.Report($"NuGet {package.Id} {package.Version}: {outcome} ({files} file(s))");
        }
    }

    /// <summary>
    /// Lays the Framework payload's own third-party closure into the shared pools: <c>NugetLibs/**</c>
    /// and <c>runtimes/**</c> verbatim under <paramref name="nugetsRoot"/>, loose foreign assemblies into
    /// the sibling <c>Dlls</c> pool. Platform-owned (<c>Lorsalin.*</c>, <c>CR_*</c>) files travel as packages.
    /// </summary>
    public static void InstallSharedPayload(string binariesDir, string nugetsRoot)
    {
        foreach (var leaf in new[] { InstancePoolRouter.NugetLibsDirectoryName, InstancePoolRouter.RuntimesDirectoryName })
        {
            var source = Path.Combine(binariesDir, leaf);
            if (Directory.Exists(source)) InstancePoolRouter.CopyTreeOverwrite(source, Path.Combine(nugetsRoot, leaf));
        }

        if (!Directory.Exists(binariesDir)) return;
        var dllsRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(nugetsRoot).TrimEnd(Path.DirectorySeparatorChar))!, "Dlls");
        foreach (var dll in Directory.GetFiles(binariesDir, "*.dll", SearchOption.TopDirectoryOnly)
                     .Where(f => !InstancePoolRouter.IsPlatformOwned(Path.GetFileName(f))))
        {
            Directory.CreateDirectory(dllsRoot);
            File.Copy(dll, Path.Combine(dllsRoot, Path.GetFileName(dll)), overwrite: true);
        }
    }
}
