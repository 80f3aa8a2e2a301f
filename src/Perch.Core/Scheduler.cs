/*
 * The queue and timer abstraction the store uses for approval timeouts and demo steps, plus the
 * moods the pet can show.
 */
namespace Perch.Core;

/// <summary>
/// Runs the store's work on a queue, now or after a delay.
/// </summary>
public interface IScheduler
{
    void Post(Action action);

    /// <summary>Dispose to cancel if it has not run yet.</summary>
    IDisposable After(TimeSpan delay, Action action);
}

/// <summary>Everything the pet can be doing.</summary>
public enum PetMood
{
    Idle,
    Working,
    NeedsYou,
    Done,
    Failed,
    Listening,
    Thinking,
    Speaking,
}
