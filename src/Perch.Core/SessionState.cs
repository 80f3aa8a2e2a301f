/*
 * Order matters: sorting and ranking cast these values to int.
 */
namespace Perch.Core;

/// <summary>What one agent session is doing, least to most demanding.</summary>
public enum SessionState
{
    Idle,
    Done,
    Failed,
    Working,
    NeedsYou,
}

/// <summary>The words shown beside a session.</summary>
public static class SessionStateExtensions
{
    public static string Label(this SessionState state) => state switch
    {
        SessionState.Done => "Done",
        SessionState.Failed => "Failed",
        SessionState.Working => "Working",
        SessionState.NeedsYou => "Waiting for you",
        _ => "Idle",
    };
}
