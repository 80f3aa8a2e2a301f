/*
 * Appends time-stamped lines to one log file. A failed write is swallowed, so logging can never
 * break the app; a lock keeps lines from several threads whole.
 */
namespace Perch.Core;

/// <summary>The app's plain text log.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Where lines go; null writes nothing.</summary>
    public static string? FilePath { get; set; }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        var path = FilePath;
        if (path is null)
        {
            return;
        }
        try
        {
            lock (Gate)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
