/*
 * The Win32 calls the app makes: freeing the tray's icon handles and finding the front window's
 * process.
 */
using System.Runtime.InteropServices;

namespace Perch.App.Platform;

/// <summary>P/Invoke declarations from user32.</summary>
internal static class Native
{
    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(IntPtr handle);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
