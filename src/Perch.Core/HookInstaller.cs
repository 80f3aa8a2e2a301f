/*
 * Connects and disconnects agents by editing their hook files. Claude Code keeps its hooks in
 * ~/.claude/settings.json and Codex in ~/.codex/hooks.json, both shaped
 * {"hooks": {"Event": [ {"hooks": [ {"type": "command", "command": "...", "timeout": 600} ]} ]}}.
 * Every change is preceded by a backup, and only entries whose command runs perch-hook are
 * Perch's: everything else in the file stays as it was.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Perch.Core;

/// <summary>Adds and removes Perch's relay in each agent's hook file.</summary>
public sealed class HookInstaller
{
    /// <summary>The events SessionStore handles.</summary>
    private static readonly string[] ClaudeEvents =
    {
        "SessionStart", "SessionEnd", "UserPromptSubmit", "PreToolUse", "PermissionRequest",
        "Notification", "Stop", "StopFailure", "SubagentStart", "SubagentStop",
    };

    private static readonly string[] CodexEvents =
    {
        "SessionStart", "UserPromptSubmit", "PreToolUse", "PermissionRequest", "Stop", "SubagentStart", "SubagentStop",
    };

    /// <summary>Seconds an agent waits for the relay; the longest approval wait (590) fits inside.</summary>
    private const int HookTimeout = 600;

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly PerchPaths _paths;

    public HookInstaller(PerchPaths paths) => _paths = paths;

    /// <summary>Whether ~/.codex/config.toml switches hooks off.</summary>
    public bool CodexHooksDisabled
    {
        get
        {
            var config = Path.Combine(_paths.Home, ".codex", "config.toml");
            return File.Exists(config)
                && Regex.IsMatch(File.ReadAllText(config), @"^\s*(codex_)?hooks\s*=\s*false\s*(#.*)?$", RegexOptions.Multiline);
        }
    }

    public bool IsAgentPresent(AgentKind agent) => Directory.Exists(AgentDir(agent));

    public bool IsInstalled(AgentKind agent)
    {
        try
        {
            return Read(agent)?["hooks"] is JsonObject hooks && hooks.Any(e => Groups(e.Value).Any(g => Entries(g).Any(IsPerch)));
        }
        catch (InstallException)
        {
            return false;
        }
    }

    /// <summary>Give each of the agent's events one Perch entry, replacing an earlier one.</summary>
    public void Install(AgentKind agent)
    {
        var root = Read(agent) ?? new JsonObject();
        Backup(agent);
        if (root["hooks"] is not JsonObject hooks)
        {
            if (root["hooks"] is not null)
            {
                throw Unreadable(agent);
            }
            hooks = new JsonObject();
            root["hooks"] = hooks;
        }
        RemovePerch(hooks);
        var command = $"\"{_paths.HookExe}\" {agent.Id()}";
        foreach (var name in agent == AgentKind.Codex ? CodexEvents : ClaudeEvents)
        {
            if (hooks[name] is not JsonArray groups)
            {
                groups = new JsonArray();
                hooks[name] = groups;
            }
            groups.Add(new JsonObject
            {
                ["hooks"] = new JsonArray(new JsonObject { ["type"] = "command", ["command"] = command, ["timeout"] = HookTimeout }),
            });
        }
        Write(agent, root);
    }

    /// <summary>Remove only Perch's entries, and the groups and events that leaves empty.</summary>
    public void Uninstall(AgentKind agent)
    {
        var root = Read(agent);
        if (root is null)
        {
            return;
        }
        Backup(agent);
        if (root["hooks"] is JsonObject hooks && RemovePerch(hooks))
        {
            Write(agent, root);
        }
    }

    /// <summary>Copy the relay (every perch-hook.* file, and Perch.Core.dll) from source's folder beside HookExe.</summary>
    public void InstallHookExe(string source)
    {
        if (!File.Exists(source))
        {
            throw new InstallException("Perch's hook relay is missing from its install folder. Reinstall Perch, then connect again.");
        }
        var from = Path.GetDirectoryName(Path.GetFullPath(source))!;
        var to = Path.GetDirectoryName(_paths.HookExe)!;
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "perch-hook.*").Append(Path.Combine(from, "Perch.Core.dll")).Where(File.Exists))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        }
    }

    private string AgentDir(AgentKind agent) => Path.Combine(_paths.Home, agent == AgentKind.Codex ? ".codex" : ".claude");

    private string HookFile(AgentKind agent) => Path.Combine(AgentDir(agent), agent == AgentKind.Codex ? "hooks.json" : "settings.json");

    private static bool IsPerch(JsonNode? entry) =>
        entry?["command"] is JsonValue v && v.TryGetValue<string>(out var command) && command.Contains("perch-hook", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<JsonNode?> Groups(JsonNode? e) => e as JsonArray ?? new JsonArray();

    private static IEnumerable<JsonNode?> Entries(JsonNode? group) => group?["hooks"] as JsonArray ?? new JsonArray();

    /// <summary>Takes Perch's entries out, then the groups and events it emptied; true when anything went.</summary>
    private static bool RemovePerch(JsonObject hooks)
    {
        var removed = false;
        foreach (var (name, node) in hooks.ToList())
        {
            if (node is not JsonArray groups)
            {
                continue;
            }
            var before = groups.Count;
            foreach (var group in groups.ToList())
            {
                if (group?["hooks"] is JsonArray entries && entries.Where(IsPerch).ToList() is { Count: > 0 } mine)
                {
                    mine.ForEach(entry => entries.Remove(entry));
                    removed = true;
                    if (entries.Count == 0)
                    {
                        groups.Remove(group);
                    }
                }
            }
            if (groups.Count == 0 && before > 0)
            {
                hooks.Remove(name);
            }
        }
        return removed;
    }

    /// <summary>The agent's hook file, or null when there is none; a file that is not a JSON object throws.</summary>
    private JsonObject? Read(AgentKind agent)
    {
        var file = HookFile(agent);
        if (!File.Exists(file))
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? throw Unreadable(agent);
        }
        catch (JsonException)
        {
            throw Unreadable(agent);
        }
    }

    private InstallException Unreadable(AgentKind agent) =>
        new($"{HookFile(agent)} isn't valid JSON, so Perch left it untouched. Fix or move that file, then connect {agent.DisplayName()} again.");

    private void Backup(AgentKind agent)
    {
        var file = HookFile(agent);
        if (File.Exists(file))
        {
            Directory.CreateDirectory(_paths.BackupsDir);
            // A stamp that is taken already moves on a millisecond, so no backup replaces an earlier one.
            var stamp = DateTime.Now;
            string backup;
            while (File.Exists(backup = Path.Combine(_paths.BackupsDir, $"{agent.Id()}-{Path.GetFileNameWithoutExtension(file)}-{stamp:yyyyMMdd-HHmmss-fff}.json")))
            {
                stamp = stamp.AddMilliseconds(1);
            }
            File.Copy(file, backup);
        }
    }

    private void Write(AgentKind agent, JsonObject root)
    {
        Directory.CreateDirectory(AgentDir(agent));
        File.WriteAllText(HookFile(agent), root.ToJsonString(Indented));
    }
}
