namespace Setup.Platform.Services;

/// <summary>Names that hold as service names (sc.exe, systemd, launchd) and as path segments.</summary>
public static class ServiceNameHelper
{
    /// <summary>
    /// Keeps ASCII letters, digits, '-' and '_' ("My Site!" gives "MySite"), without a leading or
    /// trailing '-'/'_'; empty when no letter or digit is left.
    /// </summary>
    public static string SanitizeWindowsServiceName(string name)
    {
        var kept = new string((name ?? string.Empty).Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray())
            .Trim('-', '_');
        return kept.Any(char.IsAsciiLetterOrDigit) ? kept : string.Empty;
    }
}
