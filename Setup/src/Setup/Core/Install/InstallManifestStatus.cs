/*
 * Manifest state; Partial is 0, so a default value reads as Partial.
 */
namespace Setup.Core.Install;

public enum InstallManifestStatus
{
    Partial,
    Complete,
}
