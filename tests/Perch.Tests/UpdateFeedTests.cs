/*
 * The update check: parsing the release feed, comparing versions and falling back to the second
 * feed, all over a message handler of the test's own.
 */
using System.Net;
using Perch.Core;

namespace Perch.Tests;

public sealed class UpdateFeedTests
{
    /// <summary>
    /// Relative download names in a feed resolve against this feed's folder.
    /// </summary>
    private static readonly Uri Feed = new("https://updates.example/win/latest-windows.json");

    [Fact]
    public void ParseResolvesTheDownloadAndKeepsTheNotes()
    {
        // The version is trimmed, the relative url joins the feed's folder, and empty notes are
        // dropped.
        var info = UpdateFeed.Parse("{\"version\":\" 1.4.0 \",\"url\":\"Perch-1.4.0.exe\",\"notes\":[\"Faster\",\"\",\"Fixes\"]}", Feed)!;
        Assert.Equal("1.4.0", info.Version);
        Assert.Equal("https://updates.example/win/Perch-1.4.0.exe", info.Url.ToString());
        Assert.Equal(new[] { "Faster", "Fixes" }, info.Notes);

        // An http address with a port comes back as https on the default port, and a feed without
        // notes gives an empty list.
        var http = UpdateFeed.Parse("{\"version\":\"2.0\",\"url\":\"http://cdn.example:8080/p.exe\"}", Feed)!;
        Assert.Equal("https://cdn.example/p.exe", http.Url.ToString());
        Assert.Empty(http.Notes);
    }

    /// <summary>
    /// A root array, a missing url, a note that is not a string and text that is not JSON all give
    /// null.
    /// </summary>
    [Theory]
    [InlineData("[1,2]")]
    [InlineData("{\"version\":\"1.0\"}")]
    [InlineData("{\"version\":\"1.0\",\"url\":\"a.exe\",\"notes\":[3]}")]
    [InlineData("<html>")]
    public void ParseRejectsAFileItDoesNotUnderstand(string json) => Assert.Null(UpdateFeed.Parse(json, Feed));

    /// <summary>
    /// Parts compare as numbers, so 10 beats 9; a missing part equals zero; a leading v and a -beta
    /// suffix are ignored; and 1.2.3.4.9 equals 1.2.3.4. IsNewer holds only when the first is
    /// strictly greater.
    /// </summary>
    [Theory]
    [InlineData("0.10", "0.9", 1)]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("v1.2.0-beta", "1.2.0", 0)]
    [InlineData("1.2.3.4.9", "1.2.3.4", 0)]
    public void VersionsCompareNumerically(string a, string b, int sign)
    {
        Assert.Equal(sign, Math.Sign(UpdateFeed.CompareVersions(a, b)));
        Assert.Equal(sign > 0, UpdateFeed.IsNewer(a, b));
    }

    [Fact]
    public async Task FetchFallsBackToTheSecondFeed()
    {
        var asked = new List<Uri>();
        // The default feed answers 404, so Fetch has to move on to the fallback, asking the two
        // feeds in that order.
        using var http = new HttpClient(new Handler(asked, uri => uri == UpdateFeed.DefaultFeed
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"version\":\"3.1\",\"url\":\"https://dl.example/p.exe\"}") }));
        var info = await UpdateFeed.Fetch(http);
        Assert.Equal("3.1", info!.Version);
        Assert.Equal(new[] { UpdateFeed.DefaultFeed, UpdateFeed.FallbackFeed }, asked);

        // An empty object from both feeds gives null, while a cancellation is not swallowed and
        // reaches the caller.
        using var none = new HttpClient(new Handler(asked, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") }));
        Assert.Null(await UpdateFeed.Fetch(none));
        using var cancelled = new HttpClient(new Handler(asked, _ => throw new TaskCanceledException()));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateFeed.Fetch(cancelled));
    }

    /// <summary>
    /// Records each requested address and answers from the test's function, so no request leaves
    /// the process.
    /// </summary>
    private sealed class Handler(List<Uri> asked, Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request.RequestUri!));
        }
    }
}
