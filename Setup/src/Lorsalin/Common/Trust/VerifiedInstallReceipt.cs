/*
 * Turns a signed package archive into a JSON receipt, and later reads, re-checks and publishes
 * that receipt. CreateFromVerifiedArchive reads manifest.json and a signature entry from the zip.
 * It takes either the raw-manifest path or the service-v2 envelope path, verifies an ECDSA P-256
 * SHA-256 DER signature against the pinned Store public key, and re-hashes the archive before
 * building the receipt. Read parses a stored receipt under strict JSON rules and size limits.
 * EnsureArchiveAssociation and VerifyWithPinnedKey then tie it back to an archive and a key.
 * Writes go through a temporary file and a non-overwriting move, so an identical existing receipt
 * is accepted and a different one throws; every path touched first passes RejectLinkedPath.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Lorsalin.Common.Trust;

/// <summary>Immutable proof that one extracted package version matched its signed manifest.</summary>
internal sealed class VerifiedInstallReceipt
{
  /// <summary>
  /// Written by Serialize and required verbatim by Read; a receipt with any other schema string is
  /// rejected before its other fields are parsed.
  /// </summary>
  internal const string Schema = "lorsalin.verified-install-receipt@1";
  /// <summary>
  /// Location of the receipt under a version root; CopyCandidateIntoVersion swaps the '/' for the
  /// platform separator before combining.
  /// </summary>
  internal const string RelativePath = ".lorsalin/verified-install.json";
  /// <summary>
  /// Appended to an archive path to find a candidate receipt lying beside that archive.
  /// </summary>
  internal const string CandidateSuffix = ".verified-install.json";
  internal const string LegacyProfile = "lorsalin.package-manifest-signature@1";
  internal const string ServiceV2Profile = "lorsalin.service-package-signature@2";
  internal const string StoreRole = "store";
  internal const string RawManifestInput = "raw-manifest";
  internal const string ServiceV2Input = "service-v2-domain-separated-manifest";
  private const string ServiceV2Algorithm = "ecdsa-p256-sha256-der";
  private const string ServiceV2Scope = "service-package/manifest.json";
  /// <summary>
  /// Caps on the manifest entry, the signature entry (or decoded signature), and the whole receipt
  /// file, in bytes.
  /// </summary>
  private const int MaxManifestBytes = 1024 * 1024;
  private const int MaxSignatureEntryBytes = 16 * 1024;
  private const int MaxReceiptBytes = 2 * 1024 * 1024;
  /// <summary>
  /// Shared by the signature envelope, the manifest probe and receipt parsing: no comments, no
  /// trailing commas, nesting depth at most 32.
  /// </summary>
  private static readonly JsonDocumentOptions StrictDocumentOptions = new()
  {
    AllowTrailingCommas = false,
    CommentHandling = JsonCommentHandling.Disallow,
    MaxDepth = 32
  };

  /// <summary>
  /// Lowercase hex throughout, because IsSha256 and the ordinal comparisons reject uppercase
  /// digests.
  /// </summary>
  internal string ArchiveSha256 { get; private init; } = string.Empty;
  internal byte[] ManifestBytes { get; private init; } = Array.Empty<byte>();
  internal string ManifestSha256 { get; private init; } = string.Empty;
  internal byte[] SignatureBytes { get; private init; } = Array.Empty<byte>();
  internal string SignatureEntry { get; private init; } = string.Empty;
  internal string SignatureProfile { get; private init; } = string.Empty;
  internal string SignatureRole { get; private init; } = string.Empty;
  /// <summary>
  /// For the raw-manifest path this is "spki-sha256:" plus the pinned key's hash; for service-v2 it
  /// is copied from the signature envelope.
  /// </summary>
  internal string KeyId { get; private init; } = string.Empty;
  internal string SignedInputProfile { get; private init; } = string.Empty;

  internal static VerifiedInstallReceipt CreateFromVerifiedArchive(
    string archivePath,
    string archiveSha256,
    string signatureEntry,
    byte[] externallyPinnedStoreSpki)
  {
    // IsSha256 accepts only lowercase hex, so an uppercase digest fails here before the archive is
    // opened.
    if (!IsSha256(archiveSha256)) throw new InvalidDataException("The verified package SHA-256 is invalid.");
    ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
    ArgumentException.ThrowIfNullOrWhiteSpace(signatureEntry);
    ArgumentNullException.ThrowIfNull(externallyPinnedStoreSpki);
    if (externallyPinnedStoreSpki.Length == 0)
    {
      throw new InvalidDataException("An externally pinned Store public key is required.");
    }

    using var archive = System.IO.Compression.ZipFile.OpenRead(archivePath);
    // Missing, empty or oversized entries throw inside ReadEntry, so both entries must be present
    // for any receipt to be built.
    var manifest = ReadEntry(archive, "manifest.json", MaxManifestBytes);
    var signatureEntryBytes = ReadEntry(archive, signatureEntry, MaxSignatureEntryBytes);
    // Defaults for the raw-manifest path; the service-v2 branch overwrites all of them.
    var profile = LegacyProfile;
    var role = StoreRole;
    var keyId = "spki-sha256:" + Sha256(externallyPinnedStoreSpki);
    byte[] signatureBytes;
    var inputProfile = RawManifestInput;
    var signedInput = manifest;
    // The envelope path is taken only when the entry is named manifest.sig.store and the manifest
    // itself declares the service-v2 profile; any other combination treats the entry as trimmed
    // base64 text.
    if (string.Equals(signatureEntry, "manifest.sig.store", StringComparison.Ordinal) &&
        IsServiceV2Manifest(manifest))
    {
      using var signatureDocument = JsonDocument.Parse(signatureEntryBytes, StrictDocumentOptions);
      var root = signatureDocument.RootElement;
      profile = RequiredString(root, "profile", 128);
      var algorithm = RequiredString(root, "algorithm", 64);
      role = RequiredString(root, "role", 32);
      keyId = RequiredString(root, "keyId", 128);
      var scope = RequiredString(root, "scope", 128);
      var signature = RequiredString(root, "signature", MaxSignatureEntryBytes);
      // All five envelope fields must match the constants exactly. The envelope keyId is not
      // compared with the pinned key here; it only feeds into the signed input.
      if (profile != ServiceV2Profile || algorithm != ServiceV2Algorithm ||
          role != StoreRole || scope != ServiceV2Scope || !IsSafeKeyId(keyId))
      {
        throw new InvalidDataException("The Store signature envelope discriminator is invalid.");
      }

      signatureBytes = DecodeBase64(signature, "Store signature envelope");
      inputProfile = ServiceV2Input;
      // Prefixing the envelope metadata means a signature made over the bare manifest does not
      // verify on this path.
      signedInput = ServiceV2SigningInput(manifest, keyId);
    }
    else
    {
      signatureBytes = DecodeBase64(Encoding.UTF8.GetString(signatureEntryBytes).Trim(), signatureEntry);
    }

    VerifyEcdsa(
      signedInput,
      signatureBytes,
      externallyPinnedStoreSpki);
    // The file is hashed again after signature checking, so a receipt is only issued when the
    // archive on disk still has the caller's digest.
    if (!string.Equals(Sha256File(archivePath), archiveSha256, StringComparison.Ordinal))
    {
      throw new InvalidDataException("The package changed after verification.");
    }

    return new VerifiedInstallReceipt
    {
      ArchiveSha256 = archiveSha256,
      ManifestBytes = manifest,
      ManifestSha256 = Sha256(manifest),
      SignatureBytes = signatureBytes,
      SignatureEntry = signatureEntry,
      SignatureProfile = profile,
      SignatureRole = role,
      KeyId = keyId,
      SignedInputProfile = inputProfile
    };
  }

  /// <summary>
  /// Reverses Serialize and applies the size and format checks. It does not verify the signature
  /// itself; callers use VerifyWithPinnedKey for that.
  /// </summary>
  internal static VerifiedInstallReceipt Read(string path)
  {
    RejectLinkedPath(path);
    var info = new FileInfo(path);
    if (!info.Exists || info.Length <= 0 || info.Length > MaxReceiptBytes)
    {
      throw new InvalidDataException("The verified-install receipt is missing or exceeds its size limit.");
    }

    using var document = JsonDocument.Parse(File.ReadAllBytes(path), StrictDocumentOptions);
    var root = document.RootElement;
    if (RequiredString(root, "schema", 128) != Schema)
    {
      throw new InvalidDataException("The verified-install receipt schema is unsupported.");
    }

    var receipt = new VerifiedInstallReceipt
    {
      ArchiveSha256 = RequiredString(root, "archiveSha256", 64),
      ManifestBytes = DecodeBase64(RequiredString(root, "manifestBase64", MaxReceiptBytes), "manifestBase64"),
      ManifestSha256 = RequiredString(root, "manifestSha256", 64),
      SignatureBytes = DecodeBase64(RequiredString(root, "signatureBytesBase64", MaxSignatureEntryBytes), "signatureBytesBase64"),
      SignatureEntry = RequiredString(root, "signatureEntry", 64),
      SignatureProfile = RequiredString(root, "signatureProfile", 128),
      SignatureRole = RequiredString(root, "signatureRole", 32),
      KeyId = RequiredString(root, "keyId", 128),
      SignedInputProfile = RequiredString(root, "signedInputProfile", 128)
    };
    // The stored manifest must hash to manifestSha256, and the role must be store. The two profile
    // fields are only checked later, by VerifyWithPinnedKey.
    if (!IsSha256(receipt.ArchiveSha256) || !IsSha256(receipt.ManifestSha256) ||
        receipt.ManifestBytes.Length == 0 || receipt.ManifestBytes.Length > MaxManifestBytes ||
        receipt.SignatureBytes.Length == 0 || receipt.SignatureBytes.Length > MaxSignatureEntryBytes ||
        receipt.SignatureRole != StoreRole || !IsSafeKeyId(receipt.KeyId) ||
        !string.Equals(Sha256(receipt.ManifestBytes), receipt.ManifestSha256, StringComparison.Ordinal))
    {
      throw new InvalidDataException("The verified-install receipt is malformed.");
    }

    return receipt;
  }

  /// <summary>
  /// Throws unless the file at archivePath currently hashes to the recorded ArchiveSha256.
  /// </summary>
  internal void EnsureArchiveAssociation(string archivePath)
  {
    if (!string.Equals(Sha256File(archivePath), ArchiveSha256, StringComparison.Ordinal))
    {
      throw new InvalidDataException("The verified-install receipt belongs to another package archive.");
    }
  }

  /// <summary>
  /// On the legacy profile the recorded KeyId must equal the hash of the pinned key. On service-v2
  /// the KeyId is bound through the signing input instead, so a mismatched KeyId makes the ECDSA
  /// check fail.
  /// </summary>
  internal void VerifyWithPinnedKey(byte[] externallyPinnedStoreSpki)
  {
    ArgumentNullException.ThrowIfNull(externallyPinnedStoreSpki);
    var pinnedKeyId = "spki-sha256:" + Sha256(externallyPinnedStoreSpki);
    if (string.Equals(SignatureProfile, LegacyProfile, StringComparison.Ordinal) &&
        !string.Equals(KeyId, pinnedKeyId, StringComparison.Ordinal))
    {
      throw new CryptographicException("The verified-install receipt does not match the pinned Store key.");
    }

    byte[] signedInput;
    if (SignedInputProfile == RawManifestInput)
    {
      signedInput = ManifestBytes;
    }
    else if (SignedInputProfile == ServiceV2Input && SignatureProfile == ServiceV2Profile)
    {
      signedInput = ServiceV2SigningInput(ManifestBytes, KeyId);
    }
    else
    {
      throw new InvalidDataException("The verified-install signed-input profile is unsupported.");
    }

    VerifyEcdsa(signedInput, SignatureBytes, externallyPinnedStoreSpki);
  }

  internal void WriteAtomic(string destinationPath)
  {
    WriteAtomicBytes(destinationPath, Serialize());
  }

  /// <summary>
  /// Checks whether a write would succeed without writing. An absent destination passes, and an
  /// existing one passes only if its bytes are identical to this receipt.
  /// </summary>
  internal void EnsureWriteCompatible(string destinationPath)
  {
    RejectLinkedPath(destinationPath);
    if (File.Exists(destinationPath) &&
        !File.ReadAllBytes(destinationPath).AsSpan().SequenceEqual(Serialize()))
    {
      throw new InvalidOperationException("A different verified-install receipt already exists for this version.");
    }
  }

  /// <summary>
  /// Does nothing when no candidate sits beside the archive. Otherwise the candidate must parse and
  /// match the archive's current hash before it is copied into the version root.
  /// </summary>
  internal static void CopyCandidateIntoVersion(string archivePath, string versionRoot)
  {
    var candidate = archivePath + CandidateSuffix;
    if (!File.Exists(candidate))
    {
      return;
    }

    var receipt = Read(candidate);
    receipt.EnsureArchiveAssociation(archivePath);
    receipt.WriteAtomic(Path.Combine(versionRoot, RelativePath.Replace('/', Path.DirectorySeparatorChar)));
  }

  /// <summary>
  /// Matches elements by local name, so namespaces are ignored. For example, &lt;SchemaVersion&gt;
  /// 01 &lt;/SchemaVersion&gt; anywhere under a RequiredIntegrationBindings element counts, because
  /// the trimmed text parses to 1; a missing file gives false.
  /// </summary>
  internal static bool HasSchemaV1Binding(string appXmlPath)
  {
    if (!File.Exists(appXmlPath))
    {
      return false;
    }

    return XDocument.Load(appXmlPath, LoadOptions.None)
      .Descendants()
      .Where(element => element.Name.LocalName == "RequiredIntegrationBindings")
      .SelectMany(element => element.Descendants())
      .Any(element =>
        element.Name.LocalName == "SchemaVersion" &&
        int.TryParse(element.Value.Trim(), out var version) &&
        version == 1);
  }

  /// <summary>
  /// Field order and indentation are fixed, so two equal receipts serialize to identical bytes; the
  /// byte-for-byte comparisons in the write paths depend on that.
  /// </summary>
  private byte[] Serialize()
  {
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
    {
      writer.WriteStartObject();
      writer.WriteString("schema", Schema);
      writer.WriteString("archiveSha256", ArchiveSha256);
      writer.WriteString("manifestBase64", Convert.ToBase64String(ManifestBytes));
      writer.WriteString("manifestSha256", ManifestSha256);
      writer.WriteString("signatureBytesBase64", Convert.ToBase64String(SignatureBytes));
      writer.WriteString("signatureEntry", SignatureEntry);
      writer.WriteString("signatureProfile", SignatureProfile);
      writer.WriteString("signatureRole", SignatureRole);
      writer.WriteString("keyId", KeyId);
      writer.WriteString("signedInputProfile", SignedInputProfile);
      writer.WriteEndObject();
    }

    return stream.ToArray();
  }

  private static void WriteAtomicBytes(string destinationPath, byte[] bytes)
  {
    var destination = Path.GetFullPath(destinationPath);
    var parent = Path.GetDirectoryName(destination);
    if (parent is null) throw new InvalidDataException("The receipt destination has no parent directory.");
    Directory.CreateDirectory(parent);
    // The parent chain is checked after it is created, so a directory that already existed as a
    // link is still caught.
    RejectLinkedPath(parent);
    // An existing receipt is never overwritten: identical bytes make this a no-op, and any
    // difference throws.
    if (File.Exists(destination))
    {
      if (File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes))
      {
        return;
      }

      throw new InvalidOperationException("A different verified-install receipt already exists for this version.");
    }

    // The temporary name sits next to the destination and is made unique by a GUID, so the final
    // move stays within one directory.
    var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      // CreateNew, WriteThrough and the explicit flush ensure the destination only ever appears
      // with complete, flushed contents.
      using (var handle = new FileStream(
               temporary,
               FileMode.CreateNew,
               FileAccess.Write,
               FileShare.None,
               bufferSize: 8192,
               FileOptions.WriteThrough))
      {
        handle.Write(bytes, 0, bytes.Length);
        handle.Flush(flushToDisk: true);
      }

      try
      {
        // If another writer created the destination first, the IOException is swallowed only when
        // that file holds the same bytes; otherwise it propagates.
        File.Move(temporary, destination, overwrite: false);
      }
      catch (IOException) when (File.Exists(destination) &&
                                File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes))
      {
        // Another process won the same-identity publication race; both contain the exact same receipt.
      }
    }
    finally
    {
      // After a successful move the temporary file no longer exists; on any failure it is removed
      // here.
      if (File.Exists(temporary)) File.Delete(temporary);
    }
  }

  /// <summary>
  /// appType is compared case-insensitively but signatureProfile exactly. A manifest that is not
  /// valid JSON throws here, though only on the manifest.sig.store path, because the entry-name
  /// test is checked first.
  /// </summary>
  private static bool IsServiceV2Manifest(byte[] manifest)
  {
    using var document = JsonDocument.Parse(manifest, StrictDocumentOptions);
    return document.RootElement.TryGetProperty("appType", out var type) &&
           string.Equals(type.GetString(), "service", StringComparison.OrdinalIgnoreCase) &&
           document.RootElement.TryGetProperty("signatureProfile", out var profile) &&
           profile.GetString() == ServiceV2Profile;
  }

  /// <summary>
  /// Layout: the five header lines joined by '\n', one zero byte, then the manifest. With a header
  /// of H bytes and a manifest of M bytes the result has H+1+M bytes, and index H holds the 0 left
  /// by array allocation.
  /// </summary>
  private static byte[] ServiceV2SigningInput(byte[] manifest, string keyId)
  {
    var header = Encoding.UTF8.GetBytes(
      ServiceV2Profile + "\n" +
      ServiceV2Algorithm + "\n" +
      StoreRole + "\n" +
      keyId + "\n" +
      ServiceV2Scope);
    var result = new byte[header.Length + 1 + manifest.Length];
    Buffer.BlockCopy(header, 0, result, 0, header.Length);
    Buffer.BlockCopy(manifest, 0, result, header.Length + 1, manifest.Length);
    return result;
  }

  /// <summary>
  /// The SPKI must be consumed completely and describe a 256-bit key, and the signature must be
  /// DER-encoded; any mismatch throws CryptographicException.
  /// </summary>
  private static void VerifyEcdsa(byte[] input, byte[] signature, byte[] spki)
  {
    using var ecdsa = ECDsa.Create();
    ecdsa.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
    if (bytesRead != spki.Length || ecdsa.KeySize != 256 ||
        !ecdsa.VerifyData(
          input,
          signature,
          HashAlgorithmName.SHA256,
          DSASignatureFormat.Rfc3279DerSequence))
    {
      throw new CryptographicException("The verified-install Store signature is invalid.");
    }
  }

  /// <summary>
  /// Looks the entry up by exact name. The declared uncompressed length is checked before reading,
  /// so the int cast for the buffer stays within the 1 MiB or 16 KiB caps.
  /// </summary>
  private static byte[] ReadEntry(System.IO.Compression.ZipArchive archive, string name, int maximumBytes)
  {
    var entry = archive.GetEntry(name) ?? throw new InvalidDataException("Required package entry is missing: " + name);
    if (entry.Length <= 0 || entry.Length > maximumBytes)
    {
      throw new InvalidDataException("Package entry exceeds its size limit: " + name);
    }

    using var stream = entry.Open();
    using var memory = new MemoryStream((int)entry.Length);
    stream.CopyTo(memory);
    return memory.ToArray();
  }

  /// <summary>
  /// A missing, non-string, empty or over-long value throws. Length counts UTF-16 characters, not
  /// bytes.
  /// </summary>
  private static string RequiredString(JsonElement root, string name, int maximumLength)
  {
    if (!root.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
    {
      throw new InvalidDataException("Required receipt field is missing: " + name);
    }

    var value = property.GetString() ?? string.Empty;
    if (value.Length == 0 || value.Length > maximumLength)
    {
      throw new InvalidDataException("Receipt field exceeds its size limit: " + name);
    }

    return value;
  }

  private static byte[] DecodeBase64(string value, string field)
  {
    try
    {
      return Convert.FromBase64String(value);
    }
    catch (FormatException ex)
    {
      throw new InvalidDataException(field + " is not valid base64.", ex);
    }
  }

  /// <summary>
  /// Lowercase so results compare ordinally with values that passed IsSha256.
  /// </summary>
  private static string Sha256(byte[] bytes)
  {
    return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
  }

  private static string Sha256File(string path)
  {
    RejectLinkedPath(path);
    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
  }

  /// <summary>
  /// Exactly 64 characters from 0-9 and a-f; null, uppercase or short values fail.
  /// </summary>
  private static bool IsSha256(string? value)
  {
    return value?.Length == 64 && value.All(static ch =>
      (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));
  }

  /// <summary>
  /// "spki-sha256:" plus 64 hex characters is 76 characters and passes. The allowed set excludes
  /// '\n', so a keyId cannot add lines to the ServiceV2SigningInput header.
  /// </summary>
  private static bool IsSafeKeyId(string value)
  {
    return value.Length > 0 && value.Length <= 128 &&
           value.All(static ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '_' or '-' or ':');
  }

  /// <summary>
  /// Starts at the file's directory (or at the path itself when it is not an existing file) and
  /// walks to the root. It rejects any existing reparse point along the way, skips parts that do
  /// not exist, then checks the file itself.
  /// </summary>
  private static void RejectLinkedPath(string path)
  {
    var full = Path.GetFullPath(path);
    var directory = File.Exists(full)
      ? new FileInfo(full).Directory
      : new DirectoryInfo(full);
    for (DirectoryInfo? current = directory; current is not null; current = current.Parent)
    {
      if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
      {
        throw new InvalidDataException("Verified-install paths cannot contain links or reparse points.");
      }
    }

    if (File.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint))
    {
      throw new InvalidDataException("The verified-install receipt cannot be a link or reparse point.");
    }
  }
}
