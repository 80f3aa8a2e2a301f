/*
 * Identifies which agent sent a hook event; sessions are keyed by it.
 */
namespace Perch.Core;

public enum AgentKind
{
    Claude,
    Codex,
}
