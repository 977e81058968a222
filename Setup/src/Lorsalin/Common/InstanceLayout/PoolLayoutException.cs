namespace Lorsalin.Common.InstanceLayout;

/// <summary>A payload's shape breaks the pool routing contract; raised before anything is written.</summary>
public sealed class PoolLayoutException(string message) : Exception(message);
