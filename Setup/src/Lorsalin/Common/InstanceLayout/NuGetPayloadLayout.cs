using System.Security.Cryptography;

namespace Lorsalin.Common.InstanceLayout;

/// <summary>The naming and selection rules shared by the NuGet pool's writers and readers.</summary>
public static class NuGetPayloadLayout
{
    /// <summary>The case-insensitive identity of a package version: <c>id/version</c>, lower-cased.</summary>
    public static string IdentityKey(string id, string version) =>
        (id + "/" + version).ToLowerInvariant();

    /// <summary>Lower-case hex sha256 of a file.</summary>
    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// The <c>lib/{tfm}</c> folder a host on this runtime loads: the highest platform-neutral
    /// <c>netN.M</c> not above the running runtime, else the highest <c>netstandard</c>, else
    /// <c>netcoreapp</c>; null when none fits (e.g. .NET Framework only).
    /// </summary>
    public static string? SelectTargetFramework(IEnumerable<string> tfms)
    {
        static (int Rank, Version Version) Score(string tfm)
        {
            var t = tfm.ToLowerInvariant();
            if (t.Contains('-')) return (0, new Version());
            foreach (var (prefix, rank) in new[] { ("netstandard", 1), ("netcoreapp", 2), ("net", 3) })
            {
                if (!t.StartsWith(prefix, StringComparison.Ordinal)
                    || !Version.TryParse(t[prefix.Length..], out var v)) continue;
                if (rank == 3 && (v.Major < 5 || v.Major > Environment.Version.Major)) return (0, v);
                return (rank, v);
            }
            return (0, new Version());
        }

        return tfms.Select(t => (Tfm: t, Score: Score(t)))
            .Where(x => x.Score.Rank > 0)
            .OrderByDescending(x => x.Score.Rank).ThenByDescending(x => x.Score.Version)
            .Select(x => x.Tfm)
            .FirstOrDefault();
    }
}
