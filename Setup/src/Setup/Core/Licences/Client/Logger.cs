/*
 * Appends UTC-timestamped lines to dated files in a Logs folder under the application base
 * directory, with errors in a separate file. The static constructor creates the folder before
 * either method first writes.
 */
using System;
using System.IO;

namespace Setup.Core.Licences.Client;

public static class Logger
{
    private static readonly string LogDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
    /// <summary>
    /// The date in each file name is fixed when the class is first used, so a process that runs
    /// past midnight keeps writing to the first day's files.
    /// </summary>
    private static readonly string LogFile = Path.Combine(LogDirectory, $"log_{DateTime.UtcNow:yyyyMMdd}.txt");
    private static readonly string ErrorLogFile = Path.Combine(LogDirectory, $"error_{DateTime.UtcNow:yyyyMMdd}.txt");

    static Logger()
    {
        if (!Directory.Exists(LogDirectory))
            Directory.CreateDirectory(LogDirectory);
    }

    public static void Log(string message)
    {
        string logMessage = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} - {message}\n";
        File.AppendAllText(LogFile, logMessage);
    }

    public static void LogError(string message)
    {
        string errorMessage = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} - ERROR: {message}\n";
        File.AppendAllText(ErrorLogFile, errorMessage);
    }
}
