namespace Setup.Crypto;

/// <summary>Source of the 32-byte Ed25519 key framework manifests are signed with.</summary>
public interface ISignerKeyProvider
{
    /// <summary>The key, or null when none is available.</summary>
    Task<byte[]?> GetPublicKeyAsync(CancellationToken ct);
}
