using System.IO.Compression;

namespace Setup.Core.Zip;

/// <summary>Unpacks package archives.</summary>
internal static class Extractor
{
    /// <summary>
    /// Extracts <paramref name="zipPath"/> into <paramref name="destinationDir"/>. An entry that would
    /// land outside the folder (<c>../</c>, rooted names) refuses the archive with an IOException.
    /// </summary>
    public static void ExtractZip(string zipPath, string destinationDir, bool overwrite) =>
        ZipFile.ExtractToDirectory(zipPath, destinationDir, overwrite);
}
