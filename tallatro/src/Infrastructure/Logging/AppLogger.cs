using System;
using System.IO;

namespace tallatro.Infrastructure.Logging;

/// <summary>
/// Appends to %LOCALAPPDATA%\tallatro\logs\tallatro.log, the path App shows in its error dialog.
/// Called from any thread and from catch blocks, so it serializes writes and never throws.
/// </summary>
public static class AppLogger
{
    private static readonly object Gate = new();

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "tallatro", "logs", "tallatro.log");

    public static void Write(Exception? ex)
        => WriteMessage(ex?.ToString() ?? "Unbekannter Fehler (ohne Ausnahme).");

    public static void WriteMessage(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // The log is the last resort; a failure to write it must not take the app down.
        }
    }
}
