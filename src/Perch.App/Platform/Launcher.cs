/*
 * Opens web addresses and folders the way Explorer would.
 */
using System.Diagnostics;
using Perch.Core;

namespace Perch.App.Platform;

/// <summary>Hands a link or a folder to the shell.</summary>
internal static class Launcher
{
    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            Log.Error($"open {target}: {e.Message}");
        }
    }
}
