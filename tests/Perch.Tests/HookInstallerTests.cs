/*
 * Connecting and disconnecting agents in a temporary home: only Perch's entries change.
 */
using System.Text.Json.Nodes;
using Perch.Core;

namespace Perch.Tests;

/// <summary>
/// Each test gets a fresh temporary home with Perch's folder inside it, so hook files, backups and
/// the installed relay never touch the real profile; Dispose deletes the whole tree afterwards.
/// </summary>
public sealed class HookInstallerTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("perch-home").FullName;
    private readonly PerchPaths _paths;
    private readonly HookInstaller _installer;

    public HookInstallerTests()
    {
        _paths = new PerchPaths(_home, Path.Combine(_home, "perch"));
        _installer = new HookInstaller(_paths);
    }

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// Resolves a path under the temporary home; because this helper is named File, the tests spell
    /// out System.IO.File for the real file API.
    /// </summary>
    private string File(string relative) => Path.Combine(_home, relative);

    /// <summary>
    /// Gives an empty array while no backup has been taken, so a count can be checked before the
    /// folder exists.
    /// </summary>
    private string[] Backups() => Directory.Exists(_paths.BackupsDir) ? Directory.GetFiles(_paths.BackupsDir) : Array.Empty<string>();

    [Fact]
    public void ConnectKeepsOtherSettingsAfterABackupAndDisconnectRemovesOnlyPerch()
    {
        // The user's own Stop hook and lint hook must survive, while the PreToolUse entry that
        // points at an older perch-hook.exe path is treated as Perch's and replaced.
        const string original = """
            {"model":"opus","hooks":{
              "Stop":[{"hooks":[{"type":"command","command":"notify-send done"}]}],
              "PreToolUse":[{"matcher":"Bash","hooks":[{"type":"command","command":"lint"},{"type":"command","command":"old/perch-hook.exe claude"}]}]}}
            """;
        Directory.CreateDirectory(File(".claude"));
        System.IO.File.WriteAllText(File(".claude/settings.json"), original);
        Assert.True(_installer.IsAgentPresent(AgentKind.Claude));
        Assert.False(_installer.IsAgentPresent(AgentKind.Codex));
        // That stale entry already counts as installed before Install has run.
        Assert.True(_installer.IsInstalled(AgentKind.Claude));

        _installer.Install(AgentKind.Claude);
        // Installing twice must not add a second entry: Stop still holds exactly two items below.
        _installer.Install(AgentKind.Claude);
        Assert.True(_installer.IsInstalled(AgentKind.Claude));
        // Ordered by name, the first backup holds the untouched original text.
        Assert.Equal(original, System.IO.File.ReadAllText(Backups().Order().First()));

        var hooks = JsonNode.Parse(System.IO.File.ReadAllText(File(".claude/settings.json")))!;
        Assert.Equal("opus", (string?)hooks["model"]);
        Assert.Equal(10, hooks["hooks"]!.AsObject().Count);
        var stop = hooks["hooks"]!["Stop"]!.AsArray();
        Assert.Equal(("notify-send done", 2), ((string?)stop[0]!["hooks"]![0]!["command"], stop.Count));
        var entry = stop[1]!["hooks"]![0]!;
        Assert.Equal(($"\"{_paths.HookExe}\" claude", 600), ((string?)entry["command"], (int)entry["timeout"]!));
        var lint = hooks["hooks"]!["PreToolUse"]![0]!["hooks"]!.AsArray();
        // The old perch-hook entry is gone from PreToolUse and only lint is left there.
        Assert.Equal("lint", (string?)Assert.Single(lint)!["command"]);

        _installer.Uninstall(AgentKind.Claude);
        Assert.False(_installer.IsInstalled(AgentKind.Claude));
        var left = JsonNode.Parse(System.IO.File.ReadAllText(File(".claude/settings.json")))!;
        // Events that held only Perch's entries disappear, leaving just the two the user had.
        Assert.Equal(new[] { "PreToolUse", "Stop" }, left["hooks"]!.AsObject().Select(p => p.Key).Order());
        Assert.Equal("notify-send done", (string?)left["hooks"]!["Stop"]![0]!["hooks"]![0]!["command"]);
        // Three backups: one before each of the two installs and one before the uninstall, each
        // taken while the file existed.
        Assert.Equal(3, Backups().Length);
    }

    [Fact]
    public void CodexFileAndFolderAreCreatedAndAMissingFileIsNothingToRemove()
    {
        // With no hooks.json yet, uninstalling must do nothing and not throw.
        _installer.Uninstall(AgentKind.Codex);
        Assert.False(_installer.IsInstalled(AgentKind.Codex));
        _installer.Install(AgentKind.Codex);
        var hooks = JsonNode.Parse(System.IO.File.ReadAllText(File(".codex/hooks.json")))!["hooks"]!.AsObject();
        Assert.Equal(7, hooks.Count);
        Assert.Equal($"\"{_paths.HookExe}\" codex", (string?)hooks["PermissionRequest"]![0]!["hooks"]![0]!["command"]);
        // No backup is expected, since there was no earlier file to copy.
        Assert.Empty(Backups());
        _installer.Uninstall(AgentKind.Codex);
        // The file is kept after uninstall, with an empty hooks object.
        Assert.Empty(JsonNode.Parse(System.IO.File.ReadAllText(File(".codex/hooks.json")))!["hooks"]!.AsObject());
    }

    /// <summary>
    /// Truncated JSON, a root array and a hooks value that is not an object must each throw an
    /// InstallException naming the file and leave its text exactly as it was.
    /// </summary>
    [Theory]
    [InlineData("{ \"hooks\": ")]
    [InlineData("[1, 2]")]
    [InlineData("{\"hooks\": [1]}")]
    public void AFileThatIsNotJsonIsLeftUntouched(string text)
    {
        Directory.CreateDirectory(File(".claude"));
        System.IO.File.WriteAllText(File(".claude/settings.json"), text);
        var error = Assert.Throws<InstallException>(() => _installer.Install(AgentKind.Claude));
        Assert.Contains("settings.json", error.Message);
        Assert.Equal(text, System.IO.File.ReadAllText(File(".claude/settings.json")));
        Assert.False(_installer.IsInstalled(AgentKind.Claude));
    }

    /// <summary>
    /// Only an assignment of false turns hooks off: a missing config, true, or a line commented out
    /// with # leaves them on, while a trailing comment after false or codex_hooks = false under
    /// [features] still counts as off.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("model = \"o3\"\n[features]\ncodex_hooks = false\n", true)]
    [InlineData("hooks=false # for now", true)]
    [InlineData("hooks = true", false)]
    [InlineData("# hooks = false", false)]
    public void CodexHooksCanBeSwitchedOffInItsConfig(string? config, bool disabled)
    {
        if (config is not null)
        {
            Directory.CreateDirectory(File(".codex"));
            System.IO.File.WriteAllText(File(".codex/config.toml"), config);
        }
        Assert.Equal(disabled, _installer.CodexHooksDisabled);
    }

    [Fact]
    public void RelayFilesAreCopiedBesideTheHookExe()
    {
        var source = Directory.CreateDirectory(File("app")).FullName;
        foreach (var name in new[] { "perch-hook.exe", "perch-hook.dll", "Perch.Core.dll", "Perch.dll" })
        {
            System.IO.File.WriteAllText(Path.Combine(source, name), name);
        }
        // A source path that does not exist throws before anything is copied.
        Assert.Throws<InstallException>(() => _installer.InstallHookExe(Path.Combine(_home, "nowhere", "perch-hook.exe")));
        _installer.InstallHookExe(Path.Combine(source, "perch-hook.exe"));
        // Copying a second time over the existing files must also succeed.
        _installer.InstallHookExe(Path.Combine(source, "perch-hook.exe"));
        var bin = Path.GetDirectoryName(_paths.HookExe)!;
        // Perch.dll is not copied; ordinal order puts uppercase P before lowercase p, so
        // Perch.Core.dll sorts first.
        Assert.Equal(new[] { "Perch.Core.dll", "perch-hook.dll", "perch-hook.exe" }, Directory.GetFiles(bin).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
