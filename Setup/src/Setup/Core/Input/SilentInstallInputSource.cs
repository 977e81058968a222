namespace Setup.Core.Input;

/// <summary>
/// Headless source: nobody to ask. Every value comes from the flags, set on the options
/// beforehand by the program; what they leave out takes its default
/// or is reported missing.
/// </summary>
public sealed class SilentInstallInputSource : IInstallInputSource
{
    public bool CanPrompt => false;

    public string? Ask(string label, string? def) => def;

    public bool Confirm(string label, bool def) => def;
}
