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
