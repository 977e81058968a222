namespace Setup.Core.Errors;

/// <summary>
/// Support-ready error strings without exposing the enum to the UI layer directly.
/// Format: SETUP-E{NNN}: {description}
/// </summary>
public static class SetupError
{
    /// <summary>
    /// D3 pads to three digits, e.g. value 7 gives "SETUP-E007"; values of 1000 or more print with
    /// four digits.
    /// </summary>
    public static string Code(SetupErrorCode code) => $"SETUP-E{(int)code:D3}";

    public static string Format(SetupErrorCode code, string message)
        => $"{Code(code)}: {message}";
}
