namespace Lorsalin.Common.InstanceLayout;

/// <summary>One file a routing or deploy pass placed, parked or removed; one row of the pool ledger.</summary>
public sealed record PoolPlacement(
    string RelativePath,
    string TargetPath,
    PoolDestination Destination,
    string Category,
    string ReleaseVersion,
    string? Flag,
    PlacementAction Action,
    string? BackupPath,
    string? CollidedWith);
