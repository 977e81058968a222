using System.IO;
using System.Linq;

namespace Lorsalin.Common.InstanceLayout
{
    /// <summary>
    /// One delta entry: the expected package, what (if anything) is installed under that identity, and
    /// the kind the pair maps to.
    /// </summary>
    public sealed class NuGetDeltaEntry
    {
        public NuGetDeltaEntry(
            NuGetDeltaKind kind,
            string id,
            string version,
            IReadOnlyList<string> installedVersions,
            string reason)
        {
            Kind = kind;
            Id = id;
            Version = version;
            InstalledVersions = installedVersions;
            Reason = reason;
        }

        public NuGetDeltaKind Kind { get; }

        public string Id { get; }

        public string Version { get; }

        /// <summary>
        /// The installed versions of this id, ordinal-ordered. Empty for an <see cref="NuGetDeltaKind.Add"/>
        /// of a package the host has no version of.
        /// </summary>
        public IReadOnlyList<string> InstalledVersions { get; }

        /// <summary>A human-readable account of why the entry carries its kind.</summary>
        public string Reason { get; }
    }

    /// <summary>
    /// The whole expected-versus-installed comparison — the evidence <c>nuget-delta.json</c> carries.
    /// </summary>
    public sealed class NuGetDeltaReport
    {
        public NuGetDeltaReport(IReadOnlyList<NuGetDeltaEntry> entries)
        {
            Entries = entries;
        }

        public IReadOnlyList<NuGetDeltaEntry> Entries { get; }

        public IReadOnlyList<NuGetDeltaEntry> Added => Entries.Where(e => e.Kind == NuGetDeltaKind.Add).ToList();

        public IReadOnlyList<NuGetDeltaEntry> Upgrades => Entries.Where(e => e.Kind == NuGetDeltaKind.Upgrade).ToList();

        public IReadOnlyList<NuGetDeltaEntry> Unchanged => Entries.Where(e => e.Kind == NuGetDeltaKind.Unchanged).ToList();

        public IReadOnlyList<NuGetDeltaEntry> Orphans => Entries.Where(e => e.Kind == NuGetDeltaKind.Orphan).ToList();

        /// <summary>True when nothing the payload declares would be added or upgraded.</summary>
        public bool IsNoOp => Added.Count == 0 && Upgrades.Count == 0;

        /// <summary>The one-word-per-fact account that travels in the operation log preamble.</summary>
        public string Summary()
        {
            return "nuget-delta"
                + " add=" + Added.Count
                + " upgrade=" + Upgrades.Count
                + " unchanged=" + Unchanged.Count
                + " orphan=" + Orphans.Count;
        }
    }

    /// <summary>
    /// Reads the versioned NuGet store a framework host instance carries — the
    /// <c>Nugets/NugetLibs/&lt;id&gt;/&lt;version&gt;/</c> tree — and computes the expected-versus-installed
    /// delta the payload declares.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is not a per-instance install manifest. The store is shared by every framework on the host,
    /// so the inventory only reads; it never decides what is "another instance's".
    /// </para>
    /// <para>
    /// Versions are an opaque inventory axis. A version counts as <c>Unchanged</c> only on a
    /// case-insensitive string match and as an upgrade otherwise — nothing is ever ranked or
    /// downgraded from here.
    /// </para>
    /// </remarks>
    public static class InstalledNuGetInventory
    {
        /// <summary>
        /// Walks <paramref name="nugetsRoot"/>'s <c>NugetLibs</c> tree. Returns an empty list when the
        /// tree does not exist yet (a fresh host). Entries are ordinal-ordered by id then version.
        /// </summary>
        public static IReadOnlyList<InstalledNuGetPackage> Read(string nugetsRoot, bool computePackageHashes = false)
        {
            if (string.IsNullOrWhiteSpace(nugetsRoot))
            {
                throw new ArgumentException("nugetsRoot is required.", nameof(nugetsRoot));
            }

            string libsRoot = Path.Combine(nugetsRoot, "NugetLibs");
            if (!Directory.Exists(libsRoot))
            {
                return Array.Empty<InstalledNuGetPackage>();
            }

            // The index is read once per walk and only looked up here, so a stored .nupkg with no
            // matching NugetLibs version directory never shows up in the inventory.
            var stored = ReadPackageStoreIndex(nugetsRoot);
            var installed = new List<InstalledNuGetPackage>();

            // Ordinal ordering at both levels keeps the result the same on every file system,
            // whatever order the OS enumerates in.
            foreach (string idDir in Directory
                .EnumerateDirectories(libsRoot, "*", SearchOption.TopDirectoryOnly)
                .OrderBy(x => x, StringComparer.Ordinal))
            {
                string id = Path.GetFileName(idDir);
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                foreach (string versionDir in Directory
                    .EnumerateDirectories(idDir, "*", SearchOption.TopDirectoryOnly)
                    .OrderBy(x => x, StringComparer.Ordinal))
                {
                    string version = Path.GetFileName(versionDir);
                    if (string.IsNullOrEmpty(version))
                    {
                        continue;
                    }

                    // Only top-level .dll files are listed; libraries in subdirectories of a
                    // version directory are not counted.
                    List<string> libraryFiles = Directory
                        .EnumerateFiles(versionDir, "*.dll", SearchOption.TopDirectoryOnly)
                        .OrderBy(x => x, StringComparer.Ordinal)
                        .ToList();

                    string? packagePath;
                    // A miss leaves packagePath null, and ComputeDelta then reports that identity
                    // as an upgrade, because it cannot verify it.
                    stored.TryGetValue(NuGetPayloadLayout.IdentityKey(id, version), out packagePath);
                    string? packageHash = null;
                    // Hashing is opt-in because it reads every stored package in full;
                    // ComputeDelta calls Read without it and hashes only the identities it needs.
                    if (computePackageHashes && packagePath != null)
                    {
                        packageHash = TryComputeSha256(packagePath);
                    }

                    installed.Add(new InstalledNuGetPackage(id, version, versionDir, libraryFiles, packagePath, packageHash));
                }
            }

            return installed;
        }

        /// <summary>
        /// Compares <paramref name="expectedPackages"/> with the store at <paramref name="nugetsRoot"/>.
        /// </summary>
        /// <remarks>
        /// Classification over the union of expected and installed identities:
        /// <list type="bullet">
        ///   <item><description>expected, no version of the id installed &#8594; <see cref="NuGetDeltaKind.Add"/>;</description></item>
        ///   <item><description>expected, an installed version exists under this id but not at this version &#8594; <see cref="NuGetDeltaKind.Upgrade"/>;</description></item>
        ///   <item><description>expected and installed, the stored .nupkg hashes to the expected sha256 &#8594; <see cref="NuGetDeltaKind.Unchanged"/>;</description></item>
        ///   <item><description>expected and installed, the hashes differ or no .nupkg can be verified &#8594; <see cref="NuGetDeltaKind.Upgrade"/>;</description></item>
        ///   <item><description>installed, not declared by this payload &#8594; <see cref="NuGetDeltaKind.Orphan"/> (kept: versions coexist).</description></item>
        /// </list>
        /// </remarks>
        public static NuGetDeltaReport ComputeDelta(string nugetsRoot, IReadOnlyList<NuGetPackageExpectation> expectedPackages)
        {
            IReadOnlyList<InstalledNuGetPackage> installed = Read(nugetsRoot);
            // Identity and id lookups ignore case, so "Foo" 1.0 on disk matches an expectation for
            // "foo" 1.0. If two directories differ only by case, the later one in ordinal order
            // replaces the earlier.
            var installedByIdentity = new Dictionary<string, InstalledNuGetPackage>(StringComparer.OrdinalIgnoreCase);
            var installedVersionsById = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (InstalledNuGetPackage item in installed)
            {
                installedByIdentity[NuGetPayloadLayout.IdentityKey(item.Id, item.Version)] = item;
                if (!installedVersionsById.TryGetValue(item.Id, out List<string>? versions))
                {
                    versions = new List<string>();
                    installedVersionsById[item.Id] = versions;
                }
                versions.Add(item.Version);
            }

            var entries = new List<NuGetDeltaEntry>();
            var expectedIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A null expectation list is treated as empty, so every installed package then comes
            // back as an orphan.
            foreach (NuGetPackageExpectation expected in expectedPackages ?? Array.Empty<NuGetPackageExpectation>())
            {
                string identity = NuGetPayloadLayout.IdentityKey(expected.Id, expected.Version);
                expectedIdentities.Add(identity);

                installedVersionsById.TryGetValue(expected.Id, out List<string>? rawVersions);
                IReadOnlyList<string> idVersions = rawVersions != null
                    ? rawVersions.OrderBy(x => x, StringComparer.Ordinal).ToList()
                    : Array.Empty<string>();

                // With no directory at this exact version, the kind depends only on whether the id
                // has any other version. For example, 1.2 installed and 1.3 expected gives Upgrade
                // with reason "installed at 1.2; payload carries 1.3".
                if (!installedByIdentity.TryGetValue(identity, out InstalledNuGetPackage? present))
                {
                    entries.Add(idVersions.Count == 0
                        ? new NuGetDeltaEntry(NuGetDeltaKind.Add, expected.Id, expected.Version, idVersions,
                            "no version of this package is installed")
                        : new NuGetDeltaEntry(NuGetDeltaKind.Upgrade, expected.Id, expected.Version, idVersions,
                            "installed at " + string.Join(", ", idVersions) + "; payload carries " + expected.Version));
                    continue;
                }

                // These checks run in order: missing .nupkg, then missing expected hash, then hash
                // compare. A match is the only path to Unchanged, so an unverifiable identity
                // always counts as an upgrade.
                if (present.PackagePath == null)
                {
                    entries.Add(new NuGetDeltaEntry(NuGetDeltaKind.Upgrade, expected.Id, expected.Version, idVersions,
                        "version directory present but no stored .nupkg to verify it against"));
                    continue;
                }

                if (string.IsNullOrWhiteSpace(expected.Sha256))
                {
                    entries.Add(new NuGetDeltaEntry(NuGetDeltaKind.Upgrade, expected.Id, expected.Version, idVersions,
                        "version directory present but the expectation carries no sha256 to compare"));
                    continue;
                }

                string? actual = TryComputeSha256(present.PackagePath);
                // Both digests are compared ignoring case, so upper- and lower-case hex forms of
                // the same hash match.
                if (actual != null && actual.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add(new NuGetDeltaEntry(NuGetDeltaKind.Unchanged, expected.Id, expected.Version, idVersions,
                        "stored .nupkg matches the expected sha256"));
                }
                else
                {
                    entries.Add(new NuGetDeltaEntry(NuGetDeltaKind.Upgrade, expected.Id, expected.Version, idVersions,
                        actual == null ? "stored .nupkg could not be read to verify" : "stored .nupkg sha256 differs from the expected digest"));
                }
            }

            // This second pass runs over the installed list, so orphans follow all expected
            // entries in the report, in Read's id-then-version order.
            foreach (InstalledNuGetPackage item in installed)
            {
                string identity = NuGetPayloadLayout.IdentityKey(item.Id, item.Version);
                if (!expectedIdentities.Contains(identity))
                {
                    installedVersionsById.TryGetValue(item.Id, out List<string>? versions);
                    IReadOnlyList<string> idVersions = versions != null
                        ? versions.OrderBy(x => x, StringComparer.Ordinal).ToList()
                        : Array.Empty<string>();
                    entries.Add(new NuGetDeltaEntry(NuGetDeltaKind.Orphan, item.Id, item.Version, idVersions,
                        "installed but not declared by this payload; kept (versions coexist by design)"));
                }
            }

            return new NuGetDeltaReport(entries);
        }

        /// <summary>
        /// Maps every stored <c>.nupkg</c> file to its full path, keyed case-insensitively by
        /// <c>{id}.{version}</c> identity. Every interior '.' of the file name is tried as the seam
        /// between id and version; the first file to claim an identity keeps it.
        /// </summary>
        private static Dictionary<string, string> ReadPackageStoreIndex(string nugetsRoot)
        {
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string packageRoot = Path.Combine(nugetsRoot, "NugetPkgs");
            if (!Directory.Exists(packageRoot))
            {
                return index;
            }

            foreach (string packagePath in Directory.EnumerateFiles(packageRoot, "*.nupkg", SearchOption.TopDirectoryOnly))
            {
                string fileName = Path.GetFileNameWithoutExtension(packagePath);
                if (string.IsNullOrEmpty(fileName))
                {
                    continue;
                }

                // Each dot in the name is tried as the split between id and version. For "A.B.1.0"
                // the keys are A/B.1.0, A.B/1.0 and A.B.1/0, so the real identity is always among
                // them. The loop stops at a leading or trailing dot, which cannot split a
                // non-empty id from a non-empty version.
                for (int seam = fileName.IndexOf('.');
                     seam > 0 && seam < fileName.Length - 1;
                     seam = fileName.IndexOf('.', seam + 1))
                {
                    string identity = NuGetPayloadLayout.IdentityKey(fileName.Substring(0, seam), fileName.Substring(seam + 1));
                    // The first file to claim an identity keeps it. Enumeration order is not
                    // sorted, so when two files claim the same identity, which one wins is not
                    // fixed.
                    if (!index.ContainsKey(identity))
                    {
                        index[identity] = packagePath;
                    }
                }
            }

            return index;
        }

        /// <summary>Hashes defensively: a package that cannot be read is unverifiable, not fatal here.</summary>
        private static string? TryComputeSha256(string path)
        {
            try
            {
                return NuGetPayloadLayout.ComputeSha256(path);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
