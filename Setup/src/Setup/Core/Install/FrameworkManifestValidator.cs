using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorsalin.Common.Trust;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Setup.Core.Errors;
using Setup.Core.Serialization;

namespace Setup.Core.Install;

/// <summary>The two trust checks of a framework package: the Store's signature over the archive's manifest, and the manifest itself.</summary>
internal static class FrameworkManifestValidator
{
    internal const string StoreSignatureEntry = "manifest.sig.store";

    /// <summary>
    /// Verifies, before anything is extracted, the Store's ECDSA P-256 signature (<c>manifest.sig.store</c>)
    /// over the archive's <c>manifest.json</c> with the pinned SPKI key. True when verified, false when no
    /// key is configured (the skip is reported); a signature that does not verify refuses the install.
    /// </summary>
    public static bool VerifyStorePackageSignaturePreExtract(
        string zipPath, string? storePublicKeyBase64, string category, Action<string>? progress)
    {
        if (string.IsNullOrWhiteSpace(storePublicKeyBase64))
        {
            progress?.Invoke($"[warn] Store signature check skipped for {category}: no Store public key is configured.");
            return false;
        }

        try
        {
            string sha;
            using (var stream = File.OpenRead(zipPath)) sha = Convert.ToHexStringLower(SHA256.HashData(stream));
            VerifiedInstallReceipt.CreateFromVerifiedArchive(zipPath, sha, StoreSignatureEntry, Convert.FromBase64String(storePublicKeyBase64));
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or CryptographicException or FormatException or JsonException or InvalidOperationException)
        {
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                $"The {category} framework package's Store signature does not verify with the configured Store key: {ex.Message} "
                + FrameworkInstaller.RefusedInstallScopeNotice, ex);
        }
    }

    /// <summary>
    /// Reads <c>manifest.json</c>, refuses a release below <paramref name="minimumVersion"/> (compared on
    /// Major.Minor.Revision) and, when a 32-byte key is given, checks the Ed25519 <c>signature</c> over the
    /// manifest with that member removed (compact JSON, members in file order) and requires a <c>signer</c>.
    /// </summary>
    public static FrameworkPackageManifest LoadAndValidate(
        string manifestPath, string? minimumVersion, byte[]? ed25519Key, Action<string>? progress)
    {
        FrameworkPackageManifest manifest;
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(manifestPath);
            manifest = JsonSerializer.Deserialize<FrameworkPackageManifest>(bytes, SetupJsonOptions.Read)
                ?? throw new JsonException("manifest.json is null.");
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                $"Framework manifest '{manifestPath}' could not be read: {ex.Message}", ex);
        }

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid, $"Framework manifest '{manifestPath}' names no version.");
        }

        if (!string.IsNullOrWhiteSpace(minimumVersion))
        {
            var minimum = Version.Parse(minimumVersion.Trim().TrimStart('v', 'V'));
            if (new Version(manifest.Major, manifest.Minor, manifest.Revision) < minimum)
            {
                throw new InstallationAbortedException(SetupErrorCode.ManifestInvalid,
                    $"Framework {manifest.Version} ({manifest.Major}.{manifest.Minor}.{manifest.Revision}) is below the minimum version {minimumVersion}. "
                    + FrameworkInstaller.RefusedInstallScopeNotice);
            }
        }

        if (ed25519Key is { Length: 32 })
        {
            var signed = JsonNode.Parse(bytes)!.AsObject();
            foreach (var name in signed.Select(p => p.Key).Where(k => k.Equals("signature", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                signed.Remove(name);
            }

            var data = Encoding.UTF8.GetBytes(signed.ToJsonString());
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(ed25519Key, 0));
            verifier.BlockUpdate(data, 0, data.Length);
            byte[] signature;
            try { signature = Convert.FromBase64String(manifest.Signature ?? string.Empty); }
            catch (FormatException) { signature = Array.Empty<byte>(); }
            if (string.IsNullOrWhiteSpace(manifest.Signer) || signature.Length != 64 || !verifier.VerifySignature(signature))
            {
                throw new Ed25519VerifyException(
                    $"Framework manifest '{manifestPath}' (signer '{manifest.Signer}') does not verify with the configured Ed25519 signer key.");
            }

            progress?.Invoke($"Manifest signature verified (Ed25519), signer '{manifest.Signer}'.");
        }

        return manifest;
    }
}
