/*
 * A scheduler for tests: posts wait until the test runs them on its own thread, as the app's UI
 * thread would, and timers fire only when the test moves the clock on.
 */
using System.Collections.Concurrent;
using Perch.Core;

namespace Perch.Tests;

/// <summary>An IScheduler whose clock the test advances by hand.</summary>
internal sealed class ManualScheduler : IScheduler
{
    private readonly List<(DateTime Due, Action Action, Timer Handle)> _timers = new();

    private readonly BlockingCollection<Action> _posted = new();
    private DateTime _now;

    public void Post(Action action) => _posted.Add(action);

    /// <summary>Waits for the next posted action and runs it here.</summary>
    public void RunPosted()
    {
        Assert.True(_posted.TryTake(out var action, TimeSpan.FromSeconds(30)), "nothing was posted");
        action();
    }

    public IDisposable After(TimeSpan delay, Action action)
    {
        var handle = new Timer();
        _timers.Add((_now + delay, action, handle));
        return handle;
    }

    /// <summary>Moves the clock on, running every timer that falls due on the way, in order.</summary>
    public void Advance(TimeSpan span)
    {
        var end = _now + span;
        while (_timers.Where(t => t.Due <= end).OrderBy(t => t.Due).FirstOrDefault() is { Action: not null } next)
        {
            _timers.Remove(next);
            _now = next.Due;
            if (!next.Handle.Cancelled)
            {
                next.Action();
            }
        }
        _now = end;
    }

    private sealed class Timer : IDisposable
    {
        public bool Cancelled { get; private set; }

        public void Dispose() => Cancelled = true;
    }
}
