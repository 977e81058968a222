/*
 * Two package results: installed, or stored without its libraries.
 */
namespace Lorsalin.Common.InstanceLayout;

public enum NuGetPackageOutcome
{
    Installed,
    StoredWithoutLibraries,
}
