namespace Setup.Core.Install;

/// <summary>The Store's <c>{Success, Data, Message}</c> wrapper around a framework answer.</summary>
public sealed class FrameworkEnvelope<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? Message { get; set; }
}
