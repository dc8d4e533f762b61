/*
 * Appends one line per call to a log file in the user's roaming application data folder, formatted
 * as local "yyyy-MM-dd HH:mm:ss [LEVEL] message". A single lock serialises writers across threads,
 * and any failure in building the path or writing is swallowed, so logging never disturbs the
 * caller.
 */
using System;
using System.IO;

namespace AccessibleGameControls.Services;

/// <summary>
/// Appends dated lines to %AppData%\AccessibleGameControls\logs\app.log. Never throws.
/// </summary>
public static class Logger
{
    private static readonly object _lock = new();

    /// <summary>
    /// Recomputed on every write rather than cached.
    /// </summary>
    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AccessibleGameControls", "logs", "app.log");

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    /// <summary>
    /// The exception's ToString carries its type, message, stack trace and inner exceptions.
    /// </summary>
    public static void Error(Exception ex, string context) => Write("ERROR", $"{context} : {ex}");
    public static void LogError(Exception ex, string context) => Error(ex, context);

    private static void Write(string level, string message)
    {
        try
        {
            lock (_lock)
            {
                var path = LogPath;
                // Needed on the first write; it does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
