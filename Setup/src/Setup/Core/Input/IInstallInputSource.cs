/*
 * Gets installer answers; Ask and Confirm each take a label and a default.
 */
namespace Setup.Core.Input;

public interface IInstallInputSource
{
    bool CanPrompt { get; }

    string? Ask(string label, string def);

    bool Confirm(string label, bool def);
}
