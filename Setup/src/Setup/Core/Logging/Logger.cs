/*
 * Writes each message as a line with a UTC ISO 8601 timestamp and a level tag, to the console and,
 * once Initialize has set a path, appended to a log file; every message is also passed to
 * LogProxy. Before Initialize the path is empty, so file output is skipped. The lock keeps console
 * and file lines from interleaving across threads, while the LogProxy call runs outside it.
 */
using System.Globalization;
using Lorsalin.Diagnostics.LogHandler;

namespace Setup.Core.Logging;

public static class Logger
{
    private static readonly object Sync = new();
    private static string _logFilePath = string.Empty;

    public static string LogFilePath => _logFilePath;

    public static void Initialize(string? baseDirectory = null)
    {
        var root = baseDirectory ?? AppContext.BaseDirectory;
        var logDir = Path.Combine(root, "logs");
        Directory.CreateDirectory(logDir);
        // The UTC date is taken once, here, so a process that keeps running past midnight goes on
        // writing to the earlier day's file.
        var fileName = $"setup-{DateTime.UtcNow:yyyyMMdd}.log";
        _logFilePath = Path.Combine(logDir, fileName);
    }

    public static void Info(string message)
        => Write("INFO", message);

    public static void Warn(string message)
        => Write("WARN", message);

    public static void Error(string message)
        => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)} [{level}] {message}";
        lock (Sync)
        {
            Console.WriteLine(line);
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                File.AppendAllText(_logFilePath, line + Environment.NewLine);
            }
        }

        LogProxy.Log("Setup", MapLevel(level), message, null);
    }

    /// <summary>
    /// Any level string other than ERROR or WARN maps to Information.
    /// </summary>
    private static LogLevel MapLevel(string level)
        => level switch
        {
            "ERROR" => LogLevel.Error,
            "WARN" => LogLevel.Warning,
            _ => LogLevel.Information,
        };
}
