using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace Lorsalin.Common.InstanceLayout
{
    /// <summary>
    /// A framework payload could not be laid down because its manifest asks for something the payload
    /// does not deliver. Raised rather than swallowed: the categories are DLL carriers, and an empty
    /// host directory deployed under a success verdict is exactly the lie this contract exists to stop.
    /// </summary>
    internal sealed class FrameworkPayloadException : Exception
    {
        public FrameworkPayloadException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The one declared manifest of where each payload package's class libraries land on the host —
    /// the routing table the framework manifest carries as <c>payloadLayout</c>. It exists so a
    /// deployer never has to guess where a host DLL belongs.
    /// </summary>
    internal sealed class FrameworkPayloadLayout
    {
        /// <summary>
        /// The shape of this routing table. Version 1 is the only known shape: each entry routes one
        /// payload <c>.nupkg</c> to one target. Any other value is honoured with a warning — this
        /// build's rule is version 1's — rather than refused, so a newer producer still materializes
        /// its v1 entries.
        /// </summary>
        public int SchemaVersion { get; set; }

        /// <summary>
        /// One row per payload package. This table is the only place the routing decision lives, and
        /// an empty table means the payload routes nothing rather than silently deploying as if no
        /// table existed.
        /// </summary>
        public List<FrameworkPayloadLayoutEntry> Entries { get; set; } = new List<FrameworkPayloadLayoutEntry>();
    }

    /// <summary>
    /// One row of a payload layout table: which package to unpack and where its class libraries land.
    /// The package file name is not stored — it is always <c>{Id}.{Version}.nupkg</c>, so carrying it
    /// twice would only allow the two to disagree.
    /// </summary>
    internal sealed class FrameworkPayloadLayoutEntry
    {
        /// <summary>The NuGet package id, naming the <c>{Id}.{Version}.nupkg</c> file to unpack.</summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>The exact package version.</summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// The target directory relative to the category's <c>Binaries/</c> root (<c>LibsDir</c>):
        /// empty lands the package's class libraries at the root; a '/'-separated relative path such as
        /// <c>lib/net11.0</c> lands them under that directory.
        /// </summary>
        public string Target { get; set; } = string.Empty;
    }

    /// <summary>
    /// What a materialization pass laid down — the evidence its caller reports, since a host directory
    /// that ends up holding 35 of 109 files must be distinguishable in the log from one that holds 109.
    /// </summary>
    internal sealed class FrameworkPayloadMaterializationResult
    {
        /// <summary>Entries whose named package existed and was unpacked.</summary>
        public int PackageCount { get; set; }

        /// <summary>Extracted files, across every routed target.</summary>
        public int FileCount { get; set; }

        /// <summary>Bytes extracted, across every routed target.</summary>
        public long ByteCount { get; set; }

        /// <summary>
        /// Writes that overwrote a path an earlier table entry had already written — the same
        /// target carried by two packages, or a library path shared across targets. Counted and
        /// reported rather than thrown.
        /// </summary>
        public int CollisionCount { get; set; }

        /// <summary>Extracted native binaries given user/group/other read+execute on Unix.</summary>
        public int ExecutableCount { get; set; }

        /// <summary>
        /// True when nothing was routed because the category has no payload layout — a pre-recipe
        /// package whose binaries travel inside the archive. A skip, never a failure: the caller still
        /// reports it, so the two cases are not conflated in the log.
        /// </summary>
        public bool Skipped { get; set; }
    }

    /// <summary>
    /// Materializes the framework payload's class libraries into the category <c>Binaries/</c> root
    /// (<c>LibsDir</c>) according to the declared <see cref="FrameworkPayloadLayout"/>. Every
    /// <c>lib/{tfm}/</c> and <c>tools/{tfm}/</c> entry of a package lands under the entry's target
    /// directory with that prefix removed.
    /// </summary>
    internal static class FrameworkPayloadMaterializer
    {
        /// <summary>
        /// Unpacks every table entry's package from <paramref name="packageSourceDir"/> into
        /// <paramref name="binariesDir"/>.
        /// </summary>
        /// <param name="packageSourceDir">
        /// The directory holding the <c>.nupkg</c> files the table names. Sourcing from here, never
        /// from a hardcoded library list, means a new NuGet lib lands with its package and no second
        /// list to keep in sync.
        /// </param>
        /// <param name="binariesDir">
        /// The category <c>Binaries/</c> root (<c>LibsDir</c>). Entries whose target is empty land
        /// there directly; entries with a target land under it at that relative path, the directory
        /// created when absent.
        /// </param>
        /// <param name="layout">The manifest's declared routing table.</param>
        /// <param name="log">Optional progress sink; receives one line per routed target plus any warning.</param>
        public static FrameworkPayloadMaterializationResult Materialize(
            string packageSourceDir,
            string binariesDir,
            FrameworkPayloadLayout? layout,
            Action<string>? log)
        {
            if (string.IsNullOrWhiteSpace(binariesDir))
            {
                throw new ArgumentException("binariesDir is required.", nameof(binariesDir));
            }

            // A missing layout and an empty layout both return Skipped without touching the source
            // directory, so neither case needs the packages on disk.
            if (layout == null)
            {
                log?.Invoke("Payload layout: manifest declares no payloadLayout member — treating this as a pre-recipe package whose binaries travel inside the archive. Nothing materialized.");
                return new FrameworkPayloadMaterializationResult { Skipped = true };
            }

            List<FrameworkPayloadLayoutEntry> entries = layout.Entries;
            if (entries == null || entries.Count == 0)
            {
                log?.Invoke("Payload layout: declared (schemaVersion " + layout.SchemaVersion.ToString(CultureInfo.InvariantCulture)
                    + ") with 0 entries — this category routes no package into a host tree. Nothing materialized.");
                return new FrameworkPayloadMaterializationResult { Skipped = true };
            }

            // This check runs only after a non-empty table is known, because only then is an
            // absent source a real failure and not a pre-recipe package.
            if (string.IsNullOrWhiteSpace(packageSourceDir) || !Directory.Exists(packageSourceDir))
            {
                throw new FrameworkPayloadException(
                    "Payload layout declares " + entries.Count.ToString(CultureInfo.InvariantCulture)
                    + " package(s) to unpack, but the package source directory does not exist: '"
                    + packageSourceDir + "'. The packages named by payloadLayout must be on disk before the payload can be materialized; "
                    + "refusing to deploy a host directory that would contain no binaries.");
            }

            Directory.CreateDirectory(binariesDir);
            // The separator is trimmed so the containment checks below can append exactly one.
            // Otherwise "root/" would become "root//" and no destination would ever match.
            string binariesRoot = Path.GetFullPath(binariesDir).TrimEnd(Path.DirectorySeparatorChar);

            var result = new FrameworkPayloadMaterializationResult();
            // The key is the full destination path, compared ignoring case where the file system
            // does (Windows, macOS), so two entries that differ only by case count as a collision there.
            var writtenBy = new Dictionary<string, string>(OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            foreach (FrameworkPayloadLayoutEntry entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.Version))
                {
                    throw new FrameworkPayloadException(
                        "Payload layout carries an entry with no id or no version (id='" + entry.Id
                        + "', version='" + entry.Version + "', target='" + entry.Target + "'). A row that cannot name a file cannot be resolved to one.");
                }

                string fileName = entry.Id + "." + entry.Version + ".nupkg";
                string packagePath = ResolvePackageFile(packageSourceDir, fileName)
                    ?? throw new FrameworkPayloadException(
                        "Payload layout declares package '" + entry.Id + "' " + entry.Version + " for target '"
                        + DescribeTarget(entry.Target) + "', but '" + fileName + "' is not present in '"
                        + packageSourceDir + "'. The host directory would be deployed without it and the operation would report success, so it is refused here instead. "
                        + "Check the feed acquisition step or rebuild the payload so the package travels with the manifest that names it.");

                // The target is resolved once per entry, before the archive is opened, so a bad
                // target fails before anything from that package is written.
                string targetDir = ResolveTargetDir(binariesRoot, entry.Target, entry.Id);
                int packageFiles = 0;
                long packageBytes = 0L;
                int collisions = 0;
                int packageExecutables = 0;

                using (ZipArchive archive = ZipFile.OpenRead(packagePath))
                {
                    foreach (ZipArchiveEntry archiveEntry in archive.Entries)
                    {
                        string normalized = archiveEntry.FullName.Replace('\\', '/');
                        // Directory entries are skipped because directories are created from each
                        // file's own path below.
                        if (normalized.Length == 0 || normalized.EndsWith('/'))
                        {
                            continue;
                        }

                        string? relativePath = StripFrameworkPrefix(normalized);
                        if (relativePath == null)
                        {
                            continue;
                        }

                        string destination = Path.GetFullPath(Path.Combine(targetDir, relativePath));
                        // Both this check and StripFrameworkPrefix guard the path. Even a
                        // remainder with no ".." must still resolve inside the binaries root after
                        // full-path expansion.
                        if (!destination.StartsWith(binariesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new FrameworkPayloadException(
                                "Package '" + entry.Id + "' contains entry '" + archiveEntry.FullName
                                + "' which would be written outside the category binaries root '" + binariesRoot
                                + "' (resolved to '" + destination + "'). Refusing to extract a package that writes outside its install tree.");
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                        // A collision is recorded before the overwrite, and the later entry always
                        // wins the file, since extraction runs with overwrite enabled.
                        if (writtenBy.TryGetValue(destination, out string? earlier))
                        {
                            collisions++;
                            // Only the first five collisions per package are logged one by one;
                            // the total is reported once the package is done.
                            if (collisions <= 5)
                            {
                                log?.Invoke("[warn] Payload collision: '" + entry.Id + "' overwrites '"
                                    + destination.Substring(binariesRoot.Length).TrimStart(Path.DirectorySeparatorChar)
                                    + "' already written by '" + earlier + "'.");
                            }
                        }
                        writtenBy[destination] = entry.Id;

                        archiveEntry.ExtractToFile(destination, overwrite: true);
                        packageFiles++;
                        // This counts the uncompressed length from the archive entry, not the size
                        // on disk after extraction.
                        packageBytes += archiveEntry.Length;
                        // Files shorter than four bytes cannot carry one of the recognised
                        // headers, so they are never opened for the check.
                        if (archiveEntry.Length >= 4 && MarkExecutableIfNativeBinary(destination))
                        {
                            packageExecutables++;
                        }
                    }
                }

                if (collisions > 5)
                {
                    log?.Invoke("[warn] Payload collision: '" + entry.Id + "' overwrote "
                        + collisions.ToString(CultureInfo.InvariantCulture) + " already-written files in total (first 5 listed above).");
                }
                if (packageFiles == 0)
                {
                    log?.Invoke("[warn] Package '" + entry.Id + "' " + entry.Version
                        + " carried no lib/{tfm} or tools/{tfm} content, so nothing was written to '"
                        + DescribeTarget(entry.Target) + "'. The package is present but empty of payload — check how the producer packed it.");
                }

                // A package that yielded no files is still counted, since it was found and opened;
                // FileCount shows the emptiness.
                result.PackageCount++;
                result.FileCount += packageFiles;
                result.ByteCount += packageBytes;
                result.CollisionCount += collisions;
                result.ExecutableCount += packageExecutables;
                log?.Invoke("Materialized '" + entry.Id + "' " + entry.Version + " -> "
                    + DescribeTarget(entry.Target) + " (" + packageFiles.ToString(CultureInfo.InvariantCulture)
                    + " files, " + packageBytes.ToString(CultureInfo.InvariantCulture) + " bytes"
                    + (packageExecutables > 0 ? ", " + packageExecutables.ToString(CultureInfo.InvariantCulture) + " marked executable" : string.Empty) + ")");
            }

            log?.Invoke("Payload layout materialized: " + result.PackageCount.ToString(CultureInfo.InvariantCulture)
                + " package(s), " + result.FileCount.ToString(CultureInfo.InvariantCulture) + " file(s), "
                + result.ByteCount.ToString(CultureInfo.InvariantCulture) + " byte(s), "
                + result.CollisionCount.ToString(CultureInfo.InvariantCulture) + " collision(s).");
            return result;
        }

        /// <summary>
        /// Reads the <c>payloadLayout</c> member of the framework manifest at
        /// <paramref name="manifestPath"/>. Returns null when the manifest is missing or unreadable,
        /// its root is not an object, or it declares no layout; a layout of the wrong shape is refused.
        /// </summary>
        public static FrameworkPayloadLayout? ReadPayloadLayout(string manifestPath, Action<string>? log)
        {
            if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            {
                return null;
            }

            JsonDocument document;
            try
            {
                // Any parse or read failure is treated like an absent manifest. A warning is
                // logged and the package is handled as pre-recipe.
                document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
            }
            catch (Exception ex)
            {
                log?.Invoke("[warn] Could not read payloadLayout from '" + manifestPath + "': " + ex.Message);
                return null;
            }

            using (document)
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                if (!TryGetMember(root, "payloadLayout", out JsonElement layoutElement))
                {
                    return null;
                }
                // An explicit JSON null counts the same as an absent member, but any other
                // non-object kind is refused.
                if (layoutElement.ValueKind == JsonValueKind.Null)
                {
                    return null;
                }
                if (layoutElement.ValueKind != JsonValueKind.Object)
                {
                    throw new FrameworkPayloadException(
                        "Framework manifest at '" + manifestPath + "' has a payloadLayout that is a JSON " + layoutElement.ValueKind.ToString()
                        + ", not an object. The routing table decides where every host binary lands, so a shape that cannot be read is refused rather than treated as absent.");
                }

                var layout = new FrameworkPayloadLayout();
                // A missing, non-numeric or out-of-range schemaVersion leaves 0, which is accepted
                // without a warning.
                if (TryGetMember(layoutElement, "schemaVersion", out JsonElement schemaElement)
                    && schemaElement.ValueKind == JsonValueKind.Number
                    && schemaElement.TryGetInt32(out int schemaVersion))
                {
                    layout.SchemaVersion = schemaVersion;
                }

                // A missing "entries" member gives an empty table, which Materialize treats as a
                // skip, not a failure.
                if (TryGetMember(layoutElement, "entries", out JsonElement entriesElement))
                {
                    if (entriesElement.ValueKind != JsonValueKind.Array)
                    {
                        throw new FrameworkPayloadException(
                            "Framework manifest at '" + manifestPath + "' has payloadLayout.entries as a JSON " + entriesElement.ValueKind.ToString() + ", not an array.");
                    }

                    foreach (JsonElement item in entriesElement.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                        {
                            throw new FrameworkPayloadException(
                                "Framework manifest at '" + manifestPath + "' has a non-object entry in payloadLayout.entries.");
                        }

                        // Missing or non-string fields become empty strings. Id and version are
                        // checked only in Materialize; an empty target means the binaries root.
                        layout.Entries.Add(new FrameworkPayloadLayoutEntry
                        {
                            Id = ReadString(item, "id"),
                            Version = ReadString(item, "version"),
                            Target = ReadString(item, "target"),
                        });
                    }
                }

                if (layout.SchemaVersion != 0 && layout.SchemaVersion != 1)
                {
                    log?.Invoke("[warn] payloadLayout.schemaVersion is " + layout.SchemaVersion.ToString(CultureInfo.InvariantCulture)
                        + "; this build implements 1. Reading it with the version-1 rule — a newer producer may route packages this build cannot place.");
                }

                return layout;
            }
        }

        /// <summary>
        /// The archive prefix a path must lead with: its first segment is the literal <c>lib</c> or
        /// <c>tools</c>, followed by the package authors' tfm directory and the payload those
        /// directories hold. Returns the remainder after the tfm segment (a file name, or a deeper
        /// relative path), or null for a path outside either prefix — the <c>.nupkg</c>'s metadata
        /// files, and runtime/resource directories — or one that would climb out with <c>..</c>.
        /// </summary>
        internal static string? StripFrameworkPrefix(string normalizedEntryName)
        {
            int separator = normalizedEntryName.IndexOf('/');
            // A separator at index 0 means a leading '/', and -1 means a bare root-level file;
            // neither can carry a lib or tools prefix.
            if (separator <= 0)
            {
                return null;
            }

            ReadOnlySpan<char> prefix = normalizedEntryName.AsSpan(0, separator);
            if (!prefix.Equals("lib", StringComparison.OrdinalIgnoreCase)
                && !prefix.Equals("tools", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // prefix/{tfm}/{file...} — the prefix is followed by the '/', and the tfm by ANOTHER '/'
            // and a non-empty file name.
            int tfmEnd = normalizedEntryName.IndexOf('/', separator + 1);
            if (tfmEnd < 0)
            {
                return null;
            }
            // Two slashes in a row after the prefix mean an empty tfm segment. Refusing it keeps
            // "lib//x.dll" out of the root.
            if (tfmEnd == separator + 1)
            {
                return null;
            }

            // Everything after the tfm is kept. For example, "lib/net8.0/sub/a.dll" yields
            // "sub/a.dll".
            string remainder = normalizedEntryName.Substring(tfmEnd + 1);
            if (remainder.Length == 0)
            {
                return null;
            }

            // Refuse a traversal that survived ZipArchive's own normalization rather than leaning on
            // the authors' producer never to write one.
            foreach (string segment in remainder.Split('/'))
            {
                if (segment == "..")
                {
                    return null;
                }
            }

            return remainder;
        }

        /// <summary>
        /// Resolves a table target to an absolute directory under <paramref name="binariesRoot"/>.
        /// Empty is the root itself; anything rooted or escaping the root is refused.
        /// </summary>
        private static string ResolveTargetDir(string binariesRoot, string target, string packageId)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return binariesRoot;
            }

            // Surrounding slashes and whitespace are stripped first, so "/lib/" becomes "lib" and
            // is not taken as rooted. A target of only slashes becomes the root.
            string normalized = target.Replace('\\', '/').Trim().Trim('/');
            if (normalized.Length == 0)
            {
                return binariesRoot;
            }
            if (Path.IsPathRooted(normalized))
            {
                throw new FrameworkPayloadException(
                    "Payload layout target for package '" + packageId + "' is an absolute path ('" + target
                    + "'). Targets are relative to the category's Binaries/ root.");
            }

            string combined = Path.GetFullPath(Path.Combine(binariesRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
            // Equality with the root is allowed, so a target like "a/.." resolves back to the root
            // and is accepted.
            if (!combined.StartsWith(binariesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(combined, binariesRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new FrameworkPayloadException(
                    "Payload layout target for package '" + packageId + "' ('" + target
                    + "') resolves outside the category binaries root '" + binariesRoot + "'.");
            }

            return combined;
        }

        /// <summary>
        /// Finds <paramref name="fileName"/> in <paramref name="dir"/>, exactly first and then ignoring
        /// case — the same id/version carried under a different case is one physical package.
        /// </summary>
        private static string? ResolvePackageFile(string dir, string fileName)
        {
            string exact = Path.Combine(dir, fileName);
            // The exact-name probe comes first, so the directory is scanned only when the case
            // differs.
            if (File.Exists(exact))
            {
                return exact;
            }

            foreach (string candidate in Directory.EnumerateFiles(dir, "*.nupkg", SearchOption.TopDirectoryOnly))
            {
                if (string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets permissions equivalent to <c>chmod 755</c> on an extracted file that carries a native
        /// executable header (ELF or Mach-O), since packages may ship native binaries with their
        /// execute bits stripped. Windows carries no owner execute bit and returns false without
        /// inspecting the file.
        /// </summary>
        private static bool MarkExecutableIfNativeBinary(string path)
        {
            if (OperatingSystem.IsWindows())
            {
                return false;
            }

            Span<byte> header = stackalloc byte[4];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4)
                {
                    return false;
                }
            }

            bool isNative =
                // ELF: 0x7F 'E' 'L' 'F'
                (header[0] == 0x7F && header[1] == (byte)'E' && header[2] == (byte)'L' && header[3] == (byte)'F')
                ||
                // Mach-O little-endian 64-bit: 0xCF 0xFA 0xED 0xFE
                (header[0] == 0xCF && header[1] == 0xFA && header[2] == 0xED && header[3] == 0xFE)
                ||
                // Mach-O big-endian 64-bit: 0xFE 0xED 0xFA 0xCF
                (header[0] == 0xFE && header[1] == 0xED && header[2] == 0xFA && header[3] == 0xCF)
                ||
                // Mach-O universal/fat: 0xCA 0xFE 0xBA 0xBE
                (header[0] == 0xCA && header[1] == 0xFE && header[2] == 0xBA && header[3] == 0xBE);

            if (!isNative)
            {
                return false;
            }

            // Mode 755 is applied whatever mode the extracted file had, so any execute or write
            // bits from the archive are replaced.
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            return true;
        }

        private static string DescribeTarget(string target)
        {
            return string.IsNullOrWhiteSpace(target) ? "<binaries root>" : target;
        }

        /// <summary>Exact, then ordinal-ignore-case.</summary>
        private static bool TryGetMember(JsonElement obj, string name, out JsonElement value)
        {
            if (obj.TryGetProperty(name, out value))
            {
                return true;
            }
            foreach (JsonProperty property in obj.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }

        private static string ReadString(JsonElement obj, string name)
        {
            return TryGetMember(obj, name, out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? (value.GetString() ?? string.Empty)
                : string.Empty;
        }
    }
}
