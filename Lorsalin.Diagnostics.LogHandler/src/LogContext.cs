namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Ambient key/values for the current async flow; every record made while a scope is open
/// carries them in <see cref="LogRecord.Context"/>. Inner scopes win on duplicate keys.
/// </summary>
public static class LogContext
{
    private static readonly AsyncLocal<Scope?> _current = new();

    public static IDisposable Push(Dictionary<string, object> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var scope = new Scope(values, _current.Value);
        _current.Value = scope;
        return scope;
    }

    /// <summary>The values of every open scope, outermost first, or null when none is open.</summary>
    internal static Dictionary<string, object?>? Snapshot()
    {
        var scope = _current.Value;
        if (scope is null) return null;
        var chain = new Stack<Scope>();
        for (; scope is not null; scope = scope.Parent) chain.Push(scope);
        var merged = new Dictionary<string, object?>();
        foreach (var s in chain)
            foreach (var kv in s.Values) merged[kv.Key] = kv.Value;
        return merged;
    }

    private sealed class Scope(Dictionary<string, object> values, Scope? parent) : IDisposable
    {
        public Dictionary<string, object> Values { get; } = values;
        public Scope? Parent { get; } = parent;

        public void Dispose() => _current.Value = Parent;
    }
}
