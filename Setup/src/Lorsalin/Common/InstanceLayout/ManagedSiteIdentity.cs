/*
 * Compile-time constants for the built-in management site: its identifiers, name, directory, seed
 * version and two relative paths. SiteId and OwnerAppId hold the same value. Being const, the
 * values are copied into calling code at build time.
 */
namespace Lorsalin.Common.InstanceLayout;

internal static class ManagedSiteIdentity
{
    public const string SiteId = "39e960af-7f82-4f9b-9320-c92ea6d33b25";
    public const string OwnerAppId = "39e960af-7f82-4f9b-9320-c92ea6d33b25";
    public const string OwnerAppName = "management-site";
    public const string Directory = "localhost";
    public const string SeedVersion = "0.0.0";
    public const string EmbeddedRelativePath = "BaseSites/ManagementSite/Site";
    public const string BaseSnapshotRelativePath = ".lorsalin/settings.base.xml";
}
