namespace Setup.Core.Install;

/// <summary>What <see cref="FrameworkInstaller.RunAsync"/> installs, from where, and what it trusts.</summary>
public sealed class FrameworkInstallOptions
{
    /// <summary>The install root (Apps/, Services/, Web/ live under it).</summary>
    public string InstallPath { get; set; } = string.Empty;

    /// <summary>The categories to install; each is fetched from the Store as its own release.</summary>
    public IReadOnlyList<FrameworkCategoryKind> InstallCategories { get; set; } = Array.Empty<FrameworkCategoryKind>();

    /// <summary>The instance under Apps/Instance; "Default" when empty.</summary>
    public string? InstanceName { get; set; }

    public string StoreBaseUrl { get; set; } = string.Empty;

    /// <summary>The release route, asked as <c>{StoreBaseUrl}{StoreApiPath}?category={Category}</c>.</summary>
    public string StoreApiPath { get; set; } = "/api/framework/release";

    /// <summary>32-byte Ed25519 key the manifest's signer/signature is checked with; null skips the check.</summary>
    public byte[]? SignerPublicKey { get; set; }

    /// <summary>Base64 SPKI of the Store's ECDSA P-256 key that signs <c>manifest.sig.store</c>; null skips the check.</summary>
    public string? StorePublicKeyBase64 { get; set; }

    /// <summary>Lowest accepted release (<c>Major.Minor.Revision</c>, an optional leading "v"); null accepts any.</summary>
    public string? MinimumVersion { get; set; }

    /// <summary>Reinstall a version that is already installed instead of refusing.</summary>
    public bool OverwriteExisting { get; set; }

    /// <summary>Keyed NuGet feed (flat container), used with <see cref="FeedApiKey"/> for packages the archive lacks.</summary>
    public string? FeedBaseUrl { get; set; }

    /// <summary>Anonymous NuGet feed (flat container), tried when no keyed feed is available or it lacks a package.</summary>
    public string? AnonymousFeedBaseUrl { get; set; }

    public string? FeedApiKey { get; set; }
}
