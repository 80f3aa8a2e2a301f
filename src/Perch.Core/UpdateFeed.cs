/*
 * Finds the newest published release by fetching a small JSON document from the primary feed, then
 * the fallback, and parsing its version, download address and notes into a ReleaseInfo.
 * CompareVersions and IsNewer then decide whether that release beats the running version.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Perch.Core;

/// <summary>The release a version check found.</summary>
public sealed record ReleaseInfo(string Version, Uri Url, string[] Notes);

/// <summary>Reads the release feed.</summary>
public static class UpdateFeed
{
    /// <summary>The primary feed; the GitHub copy sits behind it.</summary>
    public static readonly Uri DefaultFeed = new("https://agentperch.example/latest-windows.json");
    public static readonly Uri FallbackFeed = new("https://raw.githubusercontent.com/example-user/perch-mac/main/latest-windows.json");

    /// <summary>Pull the release out of the feed, resolving a relative download address against the feed it came from. Null when the file is not one we understand.</summary>
    public static ReleaseInfo? Parse(string json, Uri feed)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o)
            {
                return null;
            }
            var version = (string?)o["version"];
            var raw = (string?)o["url"];
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            // A note that is not a string makes GetValue throw, and the catch turns that into a
            // null result for the whole feed; empty notes are dropped.
            var notes = (o["notes"] as JsonArray)?.Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToArray() ?? Array.Empty<string>();
            // An absolute url replaces the feed address, while a relative one resolves against the
            // feed's folder.
            var url = new Uri(feed, raw);
            if (url.Scheme == Uri.UriSchemeHttp)
            {
                // Port -1 drops any explicit port so the https default applies.
                url = new UriBuilder(url) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
            }
            return new ReleaseInfo(version.Trim(), url, notes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Fetch from the first feed that yields a release, falling back to GitHub.</summary>
    public static async Task<ReleaseInfo?> Fetch(HttpClient http, CancellationToken ct = default)
    {
        foreach (var feed in new[] { DefaultFeed, FallbackFeed })
        {
            try
            {
                // Cancellation, including an HttpClient timeout, is not caught below and ends the
                // whole check; other failures are logged and the next feed is tried.
                var text = await http.GetStringAsync(feed, ct).ConfigureAwait(false);
                var info = Parse(text, feed);
                if (info is not null)
                {
                    return info;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Info($"update feed {feed} failed: {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>Numeric comparison, so 0.10 outranks 0.9.</summary>
    public static int CompareVersions(string a, string b)
    {
        // For example, v1.2.0-beta becomes 1, 2, 0, 0: text parts count as zero and at most four
        // parts are kept, so it ranks equal to 1.2.0.
        static int[] Parts(string v) => v.Trim().TrimStart('v', 'V').Split('.', '-', '+')
            .Select(p => int.TryParse(p, out var n) ? n : 0).Take(4).ToArray();
        var x = Parts(a);
        var y = Parts(b);
        // Missing parts count as zero, so 1.2 equals 1.2.0; 0.10 against 0.9 compares 10 with 9
        // and returns a positive value.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var l = i < x.Length ? x[i] : 0;
            var r = i < y.Length ? y[i] : 0;
            if (l != r)
            {
                return l.CompareTo(r);
            }
        }
        return 0;
    }

    public static bool IsNewer(string candidate, string current) => CompareVersions(candidate, current) > 0;
}
