/*
 * Keeps the live picture of every agent session from hook events and runs the permission-approval
 * flow on top of it. Handle passes an event through Apply, which creates or updates a session
 * keyed by agent id and session id, then raises Changed. RequestApproval does the same, then
 * either hands the request straight back to the agent or queues an ApprovalRequest with a fallback
 * timer from the scheduler. Resolve is the single exit for a queued request, whether the answer
 * comes from the user, the timer or ReleaseAll; it updates the session, counts stats and runs the
 * waiting completion. Prune runs only when the host calls it, and the store itself takes no locks.
 */
using System.Text.Json.Nodes;

namespace Perch.Core;

/// <summary>
/// Every agent session on this machine and what it is doing, fed by hook
/// events.
/// </summary>
public sealed class SessionStore
{
    private readonly IScheduler _scheduler;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Keyed by agent id, a colon and the hook's session id, so two agents that reuse the same
    /// session id stay apart.
    /// </summary>
    private readonly Dictionary<string, AgentSession> _sessions = new();
    /// <summary>
    /// Requests still awaiting an answer, in arrival order; an entry leaves only through Resolve.
    /// </summary>
    private readonly List<ApprovalRequest> _approvals = new();
    /// <summary>
    /// A request id is here exactly while it is unresolved; Resolve removes it first, which keeps a
    /// late timer or a second answer from completing twice. Fallback is the scheduler timer that
    /// answers Terminal.
    /// </summary>
    private readonly Dictionary<Guid, (Action<ApprovalDecision> Completion, IDisposable Fallback)> _handlers = new();

    /// <summary>Whether such an agent's terminal or editor is the front window. Returns false unless the host supplies a check.</summary>
    public Func<string?, bool> IsLookingAtAgent { get; set; } = _ => false;

    public SessionStore(IScheduler scheduler, Settings settings, Stats? stats = null, Func<DateTime>? now = null)
    {
        _scheduler = scheduler;
        Settings = settings;
        Stats = stats;
        // Defaults to local wall-clock time; a supplied clock drives every UpdatedAt and
        // CreatedAt, and therefore the ages Prune sees.
        _now = now ?? (() => DateTime.Now);
    }

    public Settings Settings { get; }

    public Stats? Stats { get; }

    /// <summary>Raised after every state change.</summary>
    public event Action? Changed;

    /// <summary>Raised when an approval arrives, so the host can surface the pill.</summary>
    public event Action<ApprovalRequest>? ApprovalAdded;

    /// <summary>Raised when an agent finishes naturally (project name).</summary>
    public event Action<string>? Finished;

    /// <summary>Raised when an agent stops on an error.</summary>
    public event Action<string>? Failed;

    /// <summary>How many real events arrived, so settings can say a hook is live.</summary>
    public int RealEventCount { get; private set; }

    /// <summary>
    /// Exposes the live list rather than a copy, so it changes as requests are resolved.
    /// </summary>
    public IReadOnlyList<ApprovalRequest> Approvals => _approvals;

    /// <summary>Most demanding sessions first, most recently active first within each state.</summary>
    public IReadOnlyList<AgentSession> SortedSessions => _sessions.Values
        .OrderByDescending(s => (int)s.State)
        .ThenByDescending(s => s.UpdatedAt)
        .ToList();

    /// <summary>
    /// Null for unknown keys, including a session already removed by SessionEnd or Prune.
    /// </summary>
    public AgentSession? Session(string key) => _sessions.TryGetValue(key, out var s) ? s : null;

    /// <summary>The pet reacts to these, sorted so attention always wins over Done.</summary>
    public PetMood Mood
    {
        get
        {
            // A pending approval wins even if its session has since left NeedsYou or been removed.
            if (_approvals.Count > 0)
            {
                return PetMood.NeedsYou;
            }
            // The remaining checks follow a fixed priority of NeedsYou, Working, Failed, Done, so
            // one failed session among working ones still shows Working.
            var states = _sessions.Values.Select(s => s.State).ToList();
            if (states.Contains(SessionState.NeedsYou))
            {
                return PetMood.NeedsYou;
            }
            if (states.Contains(SessionState.Working))
            {
                return PetMood.Working;
            }
            if (states.Contains(SessionState.Failed))
            {
                return PetMood.Failed;
            }
            if (states.Contains(SessionState.Done))
            {
                return PetMood.Done;
            }
            return PetMood.Idle;
        }
    }

    /// <summary>Counts for the summary line.</summary>
    public int WorkingCount => _sessions.Values.Count(s => s.State == SessionState.Working);
    public int DoneCount => _sessions.Values.Count(s => s.State == SessionState.Done);
    /// <summary>
    /// Max rather than a sum: a PermissionRequest event has already put its session in NeedsYou, so
    /// adding would count one request twice; two approvals and three NeedsYou sessions give 3.
    /// </summary>
    public int NeedsYouCount => Math.Max(_approvals.Count, _sessions.Values.Count(s => s.State == SessionState.NeedsYou));

    public string SummaryLine
    {
        get
        {
            // Sessions that are only Idle or Failed fit in no part below and yield All quiet.
            if (_sessions.Count == 0 && _approvals.Count == 0)
            {
                return "No agents running";
            }
            var parts = new List<string>();
            // With one approval pending, two working and none done this gives "1 needs you · 2
            // working"; above one the s is dropped, as in "2 need you".
            if (NeedsYouCount > 0) parts.Add($"{NeedsYouCount} need{(NeedsYouCount == 1 ? "s" : "")} you");
            if (WorkingCount > 0) parts.Add($"{WorkingCount} working");
            if (DoneCount > 0) parts.Add($"{DoneCount} done");
            return parts.Count == 0 ? "All quiet" : string.Join(" · ", parts);
        }
    }

    /// <summary>Apply a fire-and-forget hook event.</summary>
    public void Handle(HookEvent e, bool isDemo = false)
    {
        // Changed fires once per event, after the whole update.
        Apply(e, isDemo);
        Changed?.Invoke();
    }

    private void Apply(HookEvent e, bool isDemo)
    {
        if (!isDemo)
        {
            // Counted before any other check, so SessionEnd and unrecognised event names count
            // too.
            RealEventCount++;
        }
        var key = e.Agent.Id() + ":" + e.SessionId;

        if (e.Name == "SessionEnd")
        {
            // A pending approval for this session stays in place and still resolves; Resolve then
            // skips the session update.
            _sessions.Remove(key);
            return;
        }

        // Any other event name, even one the switch ignores, creates the session, so a hook that
        // starts mid-session still shows up.
        if (!_sessions.TryGetValue(key, out var session))
        {
            session = new AgentSession(key, e.Agent, e.SessionId, e.Cwd);
            _sessions[key] = session;
        }
        // Refreshed for every event; this is the clock Prune ages sessions by.
        session.UpdatedAt = _now();
        // Cwd and HostApp are only overwritten with present values, so a later event that omits
        // them keeps what an earlier one supplied.
        if (!string.IsNullOrEmpty(e.Cwd))
        {
            session.Cwd = e.Cwd;
        }
        if (e.HostApp is not null)
        {
            session.HostApp = e.HostApp;
        }
        if (e.String("perch_title") is { } title)
        {
            session.Title = title;
        }

        switch (e.Name)
        {
            case "SessionStart":
                session.State = SessionState.Idle;
                session.Detail = "Ready";
                break;

            case "UserPromptSubmit":
                session.State = SessionState.Working;
                // Falls back to a fixed text when the prompt is missing.
                session.Detail = e.Prompt?.OneLine(90) ?? "Thinking";
                break;

            case "PreToolUse":
                session.State = SessionState.Working;
                var tool = e.ToolName ?? "a tool";
                // With a tool summary the detail is the tool name, a colon and the shortened
                // summary; without one it is Using plus the tool name.
                session.Detail = e.ToolSummary is { } s ? $"{tool}: {s.OneLine(70)}" : $"Using {tool}";
                break;

            case "PermissionRequest":
                session.State = SessionState.NeedsYou;
                session.Detail = $"Wants to run {e.ToolName ?? "a tool"}";
                break;

            case "Notification":
                // A missing type is treated as empty and falls to default, leaving state and
                // detail alone although UpdatedAt was already refreshed.
                switch (e.NotificationType ?? "")
                {
                    case "permission_prompt":
                    case "agent_needs_input":
                    case "elicitation_dialog":
                    case "elicitation_url_dialog":
                        session.State = SessionState.NeedsYou;
                        session.Detail = e.Message?.OneLine(90) ?? "Needs your input";
                        break;
                    case "idle_prompt":
                        // Only a session that was working counts as finished by an idle nudge.
                        if (session.State == SessionState.Working)
                        {
                            session.State = SessionState.Done;
                        }
                        // Without a message the previous detail stays, whether or not the state
                        // changed.
                        session.Detail = e.Message?.OneLine(90) ?? session.Detail;
                        break;
                    default:
                        break;
                }
                break;

            case "Stop":
                // Demo runs and session ids starting with perch-test are left out of the daily
                // task count.
                if (!isDemo && !e.SessionId.StartsWith("perch-test", StringComparison.Ordinal))
                {
                    Stats?.Bump(Stats.Kind.TasksDone);
                }
                session.State = SessionState.Done;
                session.Detail = e.LastAssistantMessage?.OneLine(90) ?? "Finished";
                // Finished is gated by the AnnounceDone setting, while Failed below is always
                // raised.
                if (Settings.AnnounceDone)
                {
                    Finished?.Invoke(session.Project);
                }
                break;

            case "StopFailure":
                session.State = SessionState.Failed;
                session.Detail = "Stopped on an error";
                Failed?.Invoke(session.Project);
                break;

            case "SubagentStart":
                session.Subagents++;
                break;

            case "SubagentStop":
                // Floored at zero so a SubagentStop without a matching start cannot go negative.
                session.Subagents = Math.Max(0, session.Subagents - 1);
                break;

            default:
                break;
        }
    }

    /// <summary>Surface a real permission request. <paramref name="completion"/> runs exactly once.</summary>
    public Guid? RequestApproval(HookEvent e, Action<ApprovalDecision> completion, bool isDemo = false)
    {
        // Applied first so the session exists and carries this event's HostApp before the
        // front-window check reads it; Apply raises no Changed itself, so each branch below does.
        Apply(e, isDemo);
        var key = e.Agent.Id() + ":" + e.SessionId;
        // Null when the event was a SessionEnd, since Apply removed it; the project name then
        // falls back to the agent's display name.
        var session = Session(key);

        // Demo requests never take this path, so the walkthrough always shows the pill.
        if (!isDemo && Settings.ReleaseWhenLookingAtAgent)
        {
            // Looking at the agent's terminal: leave the approval in its hands rather than stepping in.
            if (SafeLookingAt(session?.HostApp))
            {
                Changed?.Invoke();
                completion(ApprovalDecision.Terminal);
                // A null return means nothing was queued and the completion has already run with
                // Terminal.
                return null;
            }
        }

        var tool = e.ToolName ?? "a tool";
        var req = new ApprovalRequest
        {
            SessionKey = key,
            Agent = e.Agent,
            Project = session?.Project ?? e.Agent.DisplayName(),
            Tool = tool,
            Detail = e.ToolDetail ?? e.ToolSummary ?? "",
            IsDemo = isDemo,
            CreatedAt = _now(),
        };
        _approvals.Add(req);
        // With the default 120 seconds an unanswered request resolves to Terminal two minutes
        // later; Resolve disposes the returned handle to cancel it.
        var fallback = _scheduler.After(TimeSpan.FromSeconds(Settings.ApprovalWaitSeconds), () => Resolve(req.Id, ApprovalDecision.Terminal));
        // Registered before either event fires, so a handler that answers synchronously finds the
        // entry.
        _handlers[req.Id] = (completion, fallback);
        Changed?.Invoke();
        ApprovalAdded?.Invoke(req);
        return req.Id;
    }

    private bool SafeLookingAt(string? hostApp)
    {
        try
        {
            // Host-supplied check; any exception counts as not looking, so the request goes to the
            // pill instead.
            return IsLookingAtAgent(hostApp);
        }
        catch
        {
            return false;
        }
    }

    public void Resolve(Guid id, ApprovalDecision decision)
    {
        // Unknown or already resolved ids return here without raising Changed or calling any
        // completion.
        if (!_handlers.Remove(id, out var entry))
        {
            return;
        }
        // Cancels the timeout so it cannot resolve this id later.
        entry.Fallback.Dispose();
        var req = _approvals.FirstOrDefault(a => a.Id == id);
        if (req is not null)
        {
            // Only an Allow or Deny on a real request counts; timeouts and ReleaseAll hand back
            // with Terminal and are not counted.
            if (decision != ApprovalDecision.Terminal && !req.IsDemo)
            {
                Stats?.Bump(Stats.Kind.Approvals);
            }
            var session = Session(req.SessionKey);
            if (session is not null)
            {
                switch (decision)
                {
                    case ApprovalDecision.Allow:
                        session.State = SessionState.Working;
                        session.Detail = "Approved: " + req.Tool;
                        break;
                    case ApprovalDecision.Deny:
                        session.State = SessionState.Working;
                        session.Detail = "Denied: " + req.Tool;
                        break;
                    default:
                        // Terminal leaves the session in NeedsYou because the agent is now asking
                        // in its own prompt.
                        session.State = SessionState.NeedsYou;
                        session.Detail = "Waiting in " + req.Agent.ShortName() + " for your answer";
                        break;
                }
                session.UpdatedAt = _now();
            }
            _approvals.Remove(req);
        }
        // Changed fires before the completion runs, so the display reflects the answer even if the
        // completion throws; that exception is only logged.
        Changed?.Invoke();
        try
        {
            entry.Completion(decision);
        }
        catch (Exception ex)
        {
            Log.Error("approval handler failed: " + ex.Message);
        }
    }

    /// <summary>Hand every pending approval back to its agent.</summary>
    public void ReleaseAll()
    {
        // Ids are copied first because each Resolve removes from _approvals, and changing a List
        // while enumerating it throws.
        foreach (var id in _approvals.Select(a => a.Id).ToList())
        {
            Resolve(id, ApprovalDecision.Terminal);
        }
    }

    /// <summary>Drop sessions that closed without saying goodbye.</summary>
    public void Prune()
    {
        var cutoff = _now();
        var changed = false;
        // Iterates a copy because sessions are removed from the dictionary inside the loop.
        foreach (var session in _sessions.Values.ToList())
        {
            var age = cutoff - session.UpdatedAt;
            switch (session.State)
            {
                case SessionState.Done:
                case SessionState.Failed:
                case SessionState.Idle:
                    if (age > TimeSpan.FromMinutes(45))
                    {
                        _sessions.Remove(session.Key);
                        changed = true;
                    }
                    break;
                case SessionState.Working:
                    // Demotion keeps UpdatedAt, so the now Idle session is removed once its age
                    // passes 45 minutes, about 25 minutes after a demotion at 20.
                    if (age > TimeSpan.FromMinutes(20))
                    {
                        session.State = SessionState.Idle;
                        session.Detail = "Quiet for a while";
                        changed = true;
                    }
                    break;
                case SessionState.NeedsYou:
                    // An approval still pending is never pruned; this clears a question left behind by an agent that was closed or killed.
                    if (age > TimeSpan.FromMinutes(60) && _approvals.All(a => a.SessionKey != session.Key))
                    {
                        _sessions.Remove(session.Key);
                        changed = true;
                    }
                    break;
            }
        }
        // Changed is raised only when something was demoted or removed, so a call on a stable
        // store stays silent.
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>A scripted walkthrough that needs no agent, for people who want to see Perch before wiring anything up.</summary>
    public void RunDemo(string home)
    {
        // Timeline: a prompt now, an Edit at 2 seconds, a Bash permission request at 4 seconds,
        // then 1.5 seconds after that request is answered a Stop, and 8 seconds later a SessionEnd
        // that removes the demo session.
        var cwd = Path.Combine(home, "my-app");
        Handle(ev("UserPromptSubmit", new JsonObject { ["prompt"] = "Add a dark mode toggle to settings" }), isDemo: true);
        _scheduler.After(TimeSpan.FromSeconds(2), () =>
        {
            Handle(ev("PreToolUse", new JsonObject
            {
                ["tool_name"] = "Edit",
                ["tool_input"] = new JsonObject { ["file_path"] = "src/Settings.tsx" },
            }), isDemo: true);
        });
        _scheduler.After(TimeSpan.FromSeconds(4), () =>
        {
            var req = ev("PermissionRequest", new JsonObject
            {
                ["tool_name"] = "Bash",
                ["tool_input"] = new JsonObject { ["command"] = "npm test" },
            });
            // Any answer, including the Terminal timeout, continues the script, since the
            // completion ignores which decision came back.
            RequestApproval(req, _ =>
            {
                _scheduler.After(TimeSpan.FromSeconds(1.5), () =>
                {
                    Handle(ev("Stop", new JsonObject { ["last_assistant_message"] = "Dark mode toggle added and tests pass." }), isDemo: true);
                    _scheduler.After(TimeSpan.FromSeconds(8), () => Handle(ev("SessionEnd"), isDemo: true));
                });
            }, isDemo: true);
        });

        // Every step uses the same session id, so all of them land on one session; isDemo keeps
        // them out of RealEventCount and stats.
        HookEvent ev(string name, JsonObject? raw = null) =>
            new(AgentKind.Claude, name, "perch-demo", cwd, raw, null);
    }
}
