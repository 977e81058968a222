/*
 * Five target locations for placed files; Framework is 0, the default value.
 */
namespace Lorsalin.Common.InstanceLayout;

public enum PoolDestination
{
    Framework,
    Dlls,
    NugetsRuntimes,
    NugetsLibs,
    HostDirectory,
}
