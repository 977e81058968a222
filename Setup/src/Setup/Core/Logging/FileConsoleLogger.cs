namespace Setup.Core.Logging;

/// <summary>
/// Backward-compatible entry point; logging behavior now lives in <see cref="Logger"/>.
/// </summary>
public static class FileConsoleLogger
{
    /// <summary>
    /// Always uses the default base directory.
    /// </summary>
    public static void Initialize() => Logger.Initialize();
}
