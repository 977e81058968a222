namespace Setup.Core.Session;

public static class SimpleSession
{
    /// <summary>The stored session: format version, payload, optional nonce and tag.</summary>
    public sealed class SessionEnvelope
    {
        public int V { get; set; }
        public string Payload { get; set; } = string.Empty;
        public string? Nonce { get; set; }
        public string? Tag { get; set; }
    }
}
