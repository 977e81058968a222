namespace Setup.Core.Input;

/// <summary>
/// Interactive source: writes each question with its default and reads the answer as a line.
/// End of input answers with the default.
/// </summary>
public sealed class ConsoleInstallInputSource : IInstallInputSource
{
    private readonly TextReader _input;
    private readonly TextWriter _output;

    public ConsoleInstallInputSource(TextReader? input = null, TextWriter? output = null)
    {
        _input = input ?? Console.In;
        _output = output ?? Console.Out;
    }

    public bool CanPrompt => true;

    public string? Ask(string label, string? def)
    {
        _output.Write(string.IsNullOrEmpty(def) ? $"{label}: " : $"{label} [{def}]: ");
        return _input.ReadLine() ?? def;
    }

    public bool Confirm(string label, bool def)
    {
        while (true)
        {
            _output.Write($"{label} [{(def ? "Y/n" : "y/N")}]: ");
            switch (_input.ReadLine()?.Trim().ToLowerInvariant())
            {
                case null or "": return def;
                case "y" or "yes": return true;
                case "n" or "no": return false;
            }
            _output.WriteLine("Answer y or n.");
        }
    }
}
