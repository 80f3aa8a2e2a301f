/*
 * Squeezes free text, such as a prompt or an agent's last message, onto one short line for the
 * pill, the tray and the session rows.
 */
using System.Text.RegularExpressions;

namespace Perch.Core;

/// <summary>Text helpers shared by the store and the app.</summary>
public static class TextExtensions
{
    /// <summary>Line breaks and runs of white space become one space, trimmed, and cut to at most max characters ending in "…".</summary>
    public static string OneLine(this string text, int max)
    {
        var line = Regex.Replace(text, @"\s+", " ").Trim();
        return line.Length <= max ? line : line[..Math.Max(0, max - 1)].TrimEnd() + "…";
    }
}
