/*
 * Tells whether the user is looking at an agent's terminal or editor, so an approval can be left
 * in the agent's own prompt.
 */
using System.Diagnostics;

namespace Perch.App.Platform;

/// <summary>The front window's process, compared with the host app the relay reported.</summary>
internal static class Foreground
{
    /// <summary>True when the foreground window's process name equals hostApp, ignoring case; false for null and on any failure.</summary>
    public static bool IsLookingAt(string? hostApp)
    {
        if (hostApp is null)
        {
            return false;
        }
        try
        {
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var processId);
            using var process = Process.GetProcessById((int)processId);
            return string.Equals(process.ProcessName, hostApp, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
