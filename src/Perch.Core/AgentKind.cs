/*
 * Identifies which agent sent a hook event; sessions are keyed by it.
 */
namespace Perch.Core;

public enum AgentKind
{
    Claude,
    Codex,
}

/// <summary>The names an agent goes by: its id in session keys and relay arguments, and what the user reads.</summary>
public static class AgentKindExtensions
{
    public static string Id(this AgentKind agent) => agent switch
    {
        AgentKind.Codex => "codex",
        _ => "claude",
    };

    public static string DisplayName(this AgentKind agent) => agent switch
    {
        AgentKind.Codex => "Codex",
        _ => "Claude Code",
    };

    /// <summary>As in "Waiting in Claude for your answer".</summary>
    public static string ShortName(this AgentKind agent) => agent switch
    {
        AgentKind.Codex => "Codex",
        _ => "Claude",
    };
}
