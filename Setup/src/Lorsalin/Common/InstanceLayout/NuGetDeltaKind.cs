/*
 * Kinds of per-package difference; Add is 0, the default value.
 */
namespace Lorsalin.Common.InstanceLayout;

public enum NuGetDeltaKind
{
    Add,
    Upgrade,
    Unchanged,
    Orphan,
}
