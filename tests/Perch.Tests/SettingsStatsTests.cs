/*
 * Settings and daily stats: the two JSON files the app keeps.
 */
using Perch.Core;

namespace Perch.Tests;

public sealed class SettingsStatsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("perch-settings").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SettingsStartAtDefaultsSaveAndReload()
    {
        // The sub folder does not exist, so Load has to work without it and Save has to create it.
        var path = Path.Combine(_dir, "sub", "settings.json");
        var s = Settings.Load(path);
        // A missing file gives these defaults.
        Assert.Equal((false, true, true, 120.0, true, true, 0.5, true, (DateTime?)null),
            (s.Onboarded, s.ApproveFromPerch, s.ReleaseWhenLookingAtAgent, s.ApprovalWaitSeconds, s.AnnounceDone, s.AutoHide, s.PillPosition, s.AutoCheckUpdates, s.LastUpdateCheck));

        s.Onboarded = true;
        s.AutoHide = false;
        s.ApprovalWaitSeconds = 300;
        s.PillPosition = 0.25;
        s.Save();
        var again = Settings.Load(path);
        Assert.Equal((true, false, 300.0, 0.25), (again.Onboarded, again.AutoHide, again.ApprovalWaitSeconds, again.PillPosition));

        // A Settings not loaded from this path does not overwrite it, so the reloaded file still
        // reads Onboarded true.
        new Settings { Onboarded = false }.Save();
        Assert.True(Settings.Load(path).Onboarded);
    }

    /// <summary>
    /// Values read from the file are bounded: a wait of 5 falls back to 120 while 900 is cut to
    /// 590, positions outside 0 to 1 are clamped to the nearer end, and NaN, text that is not JSON
    /// and a JSON null all give the defaults.
    /// </summary>
    [Theory]
    [InlineData("{\"ApprovalWaitSeconds\": 5, \"PillPosition\": -0.2}", 120, 0)]
    [InlineData("{\"ApprovalWaitSeconds\": 900, \"PillPosition\": 1.5}", 590, 1)]
    [InlineData("{\"ApprovalWaitSeconds\": \"NaN\", \"PillPosition\": \"NaN\"}", 120, 0.5)]
    [InlineData("not json", 120, 0.5)]
    [InlineData("null", 120, 0.5)]
    public void SettingsFromAHandEditedFileAreClamped(string json, double wait, double position)
    {
        var path = Path.Combine(_dir, "settings.json");
        File.WriteAllText(path, json);
        var s = Settings.Load(path);
        Assert.Equal((wait, position), (s.ApprovalWaitSeconds, s.PillPosition));
    }

    [Fact]
    public void StatsCountPerDayAndKeepAWeek()
    {
        var path = Path.Combine(_dir, "stats.json");
        // The clock lambda captures now, so reassigning it moves the stats to another day.
        var now = new DateTime(2026, 12, 1, 10, 0, 0);
        var stats = new Stats(path, () => now);
        var changed = 0;
        stats.Changed += () => changed++;
        stats.Bump(Stats.Kind.TasksDone);
        stats.Bump(Stats.Kind.TasksDone);
        stats.Bump(Stats.Kind.Approvals);
        // Three bumps raise Changed three times, and the counts are kept per kind for the current
        // day.
        Assert.Equal((2, 1, 0, 3), (stats.Today(Stats.Kind.TasksDone), stats.Today(Stats.Kind.Approvals), stats.Today(Stats.Kind.Answers), changed));

        // Seven days on, today's TasksDone starts from zero while the first day's key is still in
        // the file.
        now = now.AddDays(7);
        stats.Bump(Stats.Kind.Answers);
        Assert.Equal(0, stats.Today(Stats.Kind.TasksDone));
        Assert.Contains("2026-12-01-TasksDone", File.ReadAllText(path));

        // One day later that key is gone from the saved file, whose keys are the date followed by
        // the kind.
        now = now.AddDays(1);
        stats.Bump(Stats.Kind.Answers);
        var reloaded = File.ReadAllText(path);
        Assert.DoesNotContain("2026-12-01", reloaded);
        Assert.Contains("2026-12-08-Answers", reloaded);
        // A fresh Stats reads the saved counts back from the file.
        Assert.Equal(1, new Stats(path, () => now).Today(Stats.Kind.Answers));

        // A corrupt file loads as empty counts instead of throwing.
        File.WriteAllText(path, "{broken");
        Assert.Equal(0, new Stats(path, () => now).Today(Stats.Kind.Answers));
    }
}
