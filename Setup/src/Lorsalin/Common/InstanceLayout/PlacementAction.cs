/*
 * How a file placement ended; Added is 0, the default value.
 */
namespace Lorsalin.Common.InstanceLayout;

public enum PlacementAction
{
    Added,
    Overwritten,
    DivertedCollision,
    Removed,
}
