/*
 * Where Perch keeps its files: the user's home (where the agents keep their hook files) and
 * Perch's own folder with the log, settings, stats, backups, the bridge's port and the relay.
 */
namespace Perch.Core;

/// <summary>Every file and folder Perch reads or writes.</summary>
public sealed class PerchPaths
{
    public PerchPaths(string home, string perchDir)
    {
        Home = home;
        PerchDir = perchDir;
    }

    /// <summary>The user profile folder, and Perch under the local application data folder.</summary>
    public static PerchPaths Default => new(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Perch"));

    public string Home { get; }

    public string PerchDir { get; }

    public string LogFile => Path.Combine(PerchDir, "perch.log");

    public string SettingsFile => Path.Combine(PerchDir, "settings.json");

    public string StatsFile => Path.Combine(PerchDir, "stats.json");

    /// <summary>Copies of the agents' hook files, taken before every change.</summary>
    public string BackupsDir => Path.Combine(PerchDir, "backups");

    /// <summary>Holds the port the running app's bridge listens on.</summary>
    public string BridgeFile => Path.Combine(PerchDir, "bridge.port");

    /// <summary>The installed relay that the agents' hooks run.</summary>
    public string HookExe => Path.Combine(PerchDir, "bin", "perch-hook.exe");

    public void Ensure()
    {
        Directory.CreateDirectory(PerchDir);
        Directory.CreateDirectory(BackupsDir);
    }
}
