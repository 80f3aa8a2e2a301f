/*
 * One agent session as the store sees it, keyed by agent id and session id. The store sets its
 * state and detail from hook events; Project and SourceName are what the surfaces show.
 */
namespace Perch.Core;

/// <summary>What one agent session is doing right now.</summary>
public sealed class AgentSession
{
    public AgentSession(string key, AgentKind agent, string sessionId, string? cwd)
    {
        Key = key;
        Agent = agent;
        SessionId = sessionId;
        Cwd = cwd;
    }

    public string Key { get; }

    public AgentKind Agent { get; }

    public string SessionId { get; }

    public string? Cwd { get; set; }

    public string? HostApp { get; set; }

    /// <summary>A name the agent gave the session; it wins over the folder name.</summary>
    public string? Title { get; set; }

    public SessionState State { get; set; } = SessionState.Idle;

    public string Detail { get; set; } = "";

    public DateTime UpdatedAt { get; set; }

    /// <summary>Subagents started and not yet stopped.</summary>
    public int Subagents { get; set; }

    /// <summary>The title, else the last folder name of Cwd, else the agent's display name.</summary>
    public string Project
    {
        get
        {
            if (!string.IsNullOrEmpty(Title))
            {
                return Title;
            }
            // Both separators count, so a Windows path reads the same wherever the store runs.
            var folder = (Cwd ?? "").TrimEnd('/', '\\').Split('/', '\\')[^1];
            return folder.Length > 0 ? folder : Agent.DisplayName();
        }
    }

    /// <summary>The agent's display name, with the running subagents when there are any.</summary>
    public string SourceName => Subagents > 0
        ? $"{Agent.DisplayName()} · {Subagents} subagent{(Subagents == 1 ? "" : "s")}"
        : Agent.DisplayName();
}
