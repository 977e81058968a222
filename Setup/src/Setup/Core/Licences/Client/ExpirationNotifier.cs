/*
 * Writes the message to license_warning.txt in the application base directory, replacing any
 * earlier content.
 */
using System;
using System.IO;

namespace Setup.Core.Licences.Client;

public static class ExpirationNotifier
{
    private static readonly string WarningFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license_warning.txt");

    public static void CreateWarning(string message)
    {
        File.WriteAllText(WarningFile, message);
    }
}
