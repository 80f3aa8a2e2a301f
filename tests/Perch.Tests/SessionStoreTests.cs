/*
 * The session store's jobs: hook events driving sessions, approvals, pruning and the demo.
 */
using System.Text.Json.Nodes;
using Perch.Core;

namespace Perch.Tests;

/// <summary>
/// One settable clock field, _now, drives both the store and the stats, so tests move time by
/// changing it, and the manual scheduler fires timers only on Advance.
/// </summary>
public sealed class SessionStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("perch-store").FullName;
    private readonly ManualScheduler _scheduler = new();
    private readonly Stats _stats;
    private readonly SessionStore _store;
    private DateTime _now = new(2026, 12, 18, 9, 0, 0);

    public SessionStoreTests()
    {
        _stats = new Stats(Path.Combine(_dir, "stats.json"), () => _now);
        _store = new SessionStore(_scheduler, Settings.Load(Path.Combine(_dir, "settings.json")), _stats, () => _now);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Every event shares the same cwd, whose last folder gives the project name my-app.
    /// </summary>
    private static HookEvent Ev(string name, JsonObject? raw = null, string id = "s1", AgentKind agent = AgentKind.Claude, string? host = null) =>
        new(agent, name, id, "/home/me/projects/my-app", raw, host);

    private static HookEvent Permission(string id = "s1", string? host = null) =>
        Ev("PermissionRequest", new JsonObject { ["tool_name"] = "Bash", ["tool_input"] = new JsonObject { ["command"] = "npm test" } }, id, host: host);

    [Fact]
    public void HookEventsDriveOneSessionThroughItsLife()
    {
        var finished = new List<string>();
        var failed = new List<string>();
        _store.Finished += finished.Add;
        _store.Failed += failed.Add;

        // A new session starts Idle with the detail Ready.
        _store.Handle(Ev("SessionStart"));
        var s = _store.Session("claude:s1")!;
        Assert.Equal((SessionState.Idle, "Ready", "my-app"), (s.State, s.Detail, s.Project));
        Assert.Equal("All quiet", _store.SummaryLine);

        // The line break and the runs of spaces in the prompt collapse to single spaces.
        _store.Handle(Ev("UserPromptSubmit", new JsonObject { ["prompt"] = "Fix\n  the   build" }));
        Assert.Equal((SessionState.Working, "Fix the build"), (s.State, s.Detail));
        Assert.Equal(PetMood.Working, _store.Mood);

        // With a file_path the detail is the tool and the path; with no input it falls back to
        // Using and the tool name.
        _store.Handle(Ev("PreToolUse", new JsonObject { ["tool_name"] = "Edit", ["tool_input"] = new JsonObject { ["file_path"] = "src/a.cs" } }));
        Assert.Equal("Edit: src/a.cs", s.Detail);
        _store.Handle(Ev("PreToolUse", new JsonObject { ["tool_name"] = "Task" }));
        Assert.Equal("Using Task", s.Detail);

        // Two starts show the count in the source name; the third stop leaves the count at zero,
        // not below it.
        _store.Handle(Ev("SubagentStart"));
        _store.Handle(Ev("SubagentStart"));
        Assert.Equal("Claude Code · 2 subagents", s.SourceName);
        _store.Handle(Ev("SubagentStop"));
        _store.Handle(Ev("SubagentStop"));
        _store.Handle(Ev("SubagentStop"));
        Assert.Equal(("Claude Code", 0), (s.SourceName, s.Subagents));

        // A PermissionRequest through Handle only marks the session; it queues no approval.
        _store.Handle(Ev("PermissionRequest", new JsonObject { ["tool_name"] = "Bash" }));
        Assert.Equal((SessionState.NeedsYou, "Wants to run Bash"), (s.State, s.Detail));
        Assert.Equal("1 needs you", _store.SummaryLine);

        _store.Handle(Ev("Notification", new JsonObject { ["notification_type"] = "agent_needs_input" }));
        Assert.Equal("Needs your input", s.Detail);
        // Only recognised notification types change the detail, so this one and its message are
        // ignored.
        _store.Handle(Ev("Notification", new JsonObject { ["notification_type"] = "other", ["message"] = "ignored" }));
        Assert.Equal("Needs your input", s.Detail);

        // Stop takes the last assistant message as its detail, raises Finished with the project
        // name and bumps today's TasksDone.
        _store.Handle(Ev("Stop", new JsonObject { ["last_assistant_message"] = "All done." }));
        Assert.Equal((SessionState.Done, "All done."), (s.State, s.Detail));
        Assert.Equal(new[] { "my-app" }, finished);
        Assert.Equal(1, _stats.Today(Stats.Kind.TasksDone));
        Assert.Equal(PetMood.Done, _store.Mood);

        // A StopFailure raises Failed instead; it creates a codex session that sorts ahead of the
        // done one, and the summary counts only the done session.
        _store.Handle(Ev("StopFailure", id: "s2", agent: AgentKind.Codex));
        Assert.Equal(new[] { "my-app" }, failed);
        Assert.Equal(new[] { "codex:s2", "claude:s1" }, _store.SortedSessions.Select(x => x.Key));
        Assert.Equal("1 done", _store.SummaryLine);

        _store.Handle(Ev("SessionEnd"));
        _store.Handle(Ev("SessionEnd", id: "s2", agent: AgentKind.Codex));
        Assert.Empty(_store.SortedSessions);
        Assert.Equal("No agents running", _store.SummaryLine);
        // Sixteen is every Handle call in this test, from SessionStart through the second
        // SessionEnd.
        Assert.Equal(16, _store.RealEventCount);
    }

    [Fact]
    public void IdleNudgeFinishesOnlyWorkingSessionsAndDemoStopsAreNotCounted()
    {
        // With AnnounceDone off, no stop in this test may raise Finished.
        _store.Settings.AnnounceDone = false;
        var finished = 0;
        _store.Finished += _ => finished++;
        // An idle nudge on a brand new session leaves it Idle, because it was not Working.
        _store.Handle(Ev("Notification", new JsonObject { ["notification_type"] = "idle_prompt" }));
        Assert.Equal(SessionState.Idle, _store.Session("claude:s1")!.State);
        // A prompt event with no prompt text shows Thinking.
        _store.Handle(Ev("UserPromptSubmit"));
        Assert.Equal("Thinking", _store.Session("claude:s1")!.Detail);
        // The same nudge on a Working session finishes it, with the notification's message as the
        // detail.
        _store.Handle(Ev("Notification", new JsonObject { ["notification_type"] = "idle_prompt", ["message"] = "Waiting" }));
        Assert.Equal((SessionState.Done, "Waiting"), (_store.Session("claude:s1")!.State, _store.Session("claude:s1")!.Detail));

        // The perch-test-1 session and a stop handled as a demo both skip the TasksDone count; a
        // stop with no message reads Finished.
        _store.Handle(Ev("Stop", id: "perch-test-1"));
        _store.Handle(Ev("Stop", id: "s3"), isDemo: true);
        Assert.Equal(0, _stats.Today(Stats.Kind.TasksDone));
        Assert.Equal(0, finished);
        Assert.Equal("Finished", _store.Session("claude:s3")!.Detail);
    }

    [Fact]
    public void TitleAndCwdNameTheProject()
    {
        // With no cwd and no title, the project falls back to the agent's name.
        _store.Handle(new HookEvent(AgentKind.Codex, "SessionStart", "s1", null, null, null));
        Assert.Equal("Codex", _store.Session("codex:s1")!.Project);
        // An empty perch_title is ignored, the trailing backslash still yields api as the last
        // folder, and the host app is recorded.
        _store.Handle(new HookEvent(AgentKind.Codex, "UserPromptSubmit", "s1", @"C:\work\api\", new JsonObject { ["perch_title"] = "" }, "Code"));
        Assert.Equal(("api", "Code"), (_store.Session("codex:s1")!.Project, _store.Session("codex:s1")!.HostApp));
        // A non-empty title wins over cwd, and a later event with a null cwd and host keeps the
        // earlier values.
        _store.Handle(new HookEvent(AgentKind.Codex, "Stop", "s1", null, new JsonObject { ["perch_title"] = "Billing" }, null));
        Assert.Equal(("Billing", @"C:\work\api\", "Code"), (_store.Session("codex:s1")!.Project, _store.Session("codex:s1")!.Cwd, _store.Session("codex:s1")!.HostApp));
    }

    [Fact]
    public void ApprovalAnsweredAllowOrDenyUpdatesTheSessionAndCountsOnce()
    {
        var answers = new List<ApprovalDecision>();
        ApprovalRequest? added = null;
        _store.ApprovalAdded += r => added = r;

        // RequestApproval returns the new request's id and raises ApprovalAdded with the same
        // object that Approvals holds.
        var id = _store.RequestApproval(Permission(), answers.Add)!.Value;
        var req = Assert.Single(_store.Approvals);
        Assert.Same(req, added);
        Assert.Equal((id, "my-app", "Bash", "npm test"), (req.Id, req.Project, req.Tool, req.Detail));
        Assert.Equal(PetMood.NeedsYou, _store.Mood);

        // The second Resolve on the same id is ignored, and advancing five minutes shows no wait
        // timer fires afterwards: the completion sees Allow only once.
        _store.Resolve(id, ApprovalDecision.Allow);
        _store.Resolve(id, ApprovalDecision.Deny);
        _scheduler.Advance(TimeSpan.FromMinutes(5));
        Assert.Equal(new[] { ApprovalDecision.Allow }, answers);
        Assert.Empty(_store.Approvals);
        var s = _store.Session("claude:s1")!;
        Assert.Equal((SessionState.Working, "Approved: Bash"), (s.State, s.Detail));

        // A denied request counts too, so Approvals reaches two, while a timeout counts nothing,
        // as the next test checks.
        _store.Resolve(_store.RequestApproval(Permission(), answers.Add)!.Value, ApprovalDecision.Deny);
        Assert.Equal("Denied: Bash", s.Detail);
        Assert.Equal(2, _stats.Today(Stats.Kind.Approvals));
    }

    [Fact]
    public void UnansweredApprovalFallsBackToTerminalAfterTheWait()
    {
        // Advancing 59 seconds fires nothing; the last second reaches the full 60 and the
        // completion gets Terminal.
        _store.Settings.ApprovalWaitSeconds = 60;
        var answers = new List<ApprovalDecision>();
        // Without a tool_name the tool reads a tool, and the detail falls back to the tool input
        // as compact JSON.
        _store.RequestApproval(Ev("PermissionRequest", new JsonObject { ["tool_input"] = new JsonObject { ["query"] = "x" } }), answers.Add);
        Assert.Equal(("a tool", "{\"query\":\"x\"}"), (_store.Approvals[0].Tool, _store.Approvals[0].Detail));
        _scheduler.Advance(TimeSpan.FromSeconds(59));
        Assert.Empty(answers);
        _scheduler.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal(new[] { ApprovalDecision.Terminal }, answers);
        // After the timeout the session stays NeedsYou and names the agent to answer in.
        Assert.Equal("Waiting in Claude for your answer", _store.Session("claude:s1")!.Detail);
        Assert.Equal(SessionState.NeedsYou, _store.Session("claude:s1")!.State);
        Assert.Equal(0, _stats.Today(Stats.Kind.Approvals));
    }

    [Fact]
    public void ReleaseAllHandsEveryRequestBackAndAThrowingCompletionIsContained()
    {
        var answers = new List<ApprovalDecision>();
        // This completion throws; ReleaseAll must still reach the second one and empty the list.
        _store.RequestApproval(Permission("a"), _ => throw new InvalidOperationException());
        _store.RequestApproval(Permission("b"), answers.Add);
        // Ending session b leaves its request pending, so two still need you.
        _store.Handle(Ev("SessionEnd", id: "b"));
        Assert.Equal("2 need you", _store.SummaryLine);
        _store.ReleaseAll();
        Assert.Empty(_store.Approvals);
        Assert.Equal(new[] { ApprovalDecision.Terminal }, answers);
    }

    [Fact]
    public void RequestFromTheFrontWindowIsHandedBackAtOnce()
    {
        // When the front-window check matches the request's host, RequestApproval returns null and
        // hands Terminal back at once without queuing anything.
        _store.IsLookingAtAgent = host => host == "WindowsTerminal";
        var answers = new List<ApprovalDecision>();
        Assert.Null(_store.RequestApproval(Permission(host: "WindowsTerminal"), answers.Add));
        Assert.Equal(new[] { ApprovalDecision.Terminal }, answers);
        Assert.Empty(_store.Approvals);

        // A throwing check counts as not looking, so the request queues; with
        // ReleaseWhenLookingAtAgent off it queues even while looking, giving two.
        _store.IsLookingAtAgent = _ => throw new InvalidOperationException();
        Assert.NotNull(_store.RequestApproval(Permission(), answers.Add));
        _store.Settings.ReleaseWhenLookingAtAgent = false;
        _store.IsLookingAtAgent = _ => true;
        Assert.NotNull(_store.RequestApproval(Permission(), answers.Add));
        Assert.Equal(2, _store.Approvals.Count);
    }

    [Fact]
    public void PruneDemotesAndDropsStaleSessions()
    {
        // Four sessions: one Working, one Done, one NeedsYou without a request, and one with an
        // open approval.
        _store.Handle(Ev("UserPromptSubmit", id: "working"));
        _store.Handle(Ev("Stop", id: "done"));
        _store.Handle(Ev("PermissionRequest", id: "asked"));
        _store.RequestApproval(Permission("pending"), _ => { });
        var changes = 0;
        _store.Changed += () => changes++;

        // At the same instant nothing is stale, so Changed is not raised at all.
        _store.Prune();
        Assert.Equal(0, changes);

        // After 21 minutes the Working session is demoted to Idle but kept, and the Done one is
        // untouched.
        _now += TimeSpan.FromMinutes(21);
        _store.Prune();
        Assert.Equal((SessionState.Idle, "Quiet for a while"), (_store.Session("claude:working")!.State, _store.Session("claude:working")!.Detail));
        Assert.NotNull(_store.Session("claude:done"));

        // At 46 minutes both the demoted and the Done session are gone, while the one that asked
        // remains.
        _now += TimeSpan.FromMinutes(25);
        _store.Prune();
        Assert.Null(_store.Session("claude:working"));
        Assert.Null(_store.Session("claude:done"));
        Assert.NotNull(_store.Session("claude:asked"));

        // At 61 minutes the one that asked is dropped too; the session with an open approval
        // survives all three prunes.
        _now += TimeSpan.FromMinutes(15);
        _store.Prune();
        Assert.Null(_store.Session("claude:asked"));
        Assert.NotNull(_store.Session("claude:pending"));
    }

    [Fact]
    public void DemoPlaysItsWholeScriptThroughTheScheduler()
    {
        var finished = 0;
        _store.Finished += _ => finished++;
        // The demo plays on the session perch-demo, with my-app as its project and the prompt as
        // its first detail.
        _store.RunDemo("/home/me");
        var s = _store.Session("claude:perch-demo")!;
        Assert.Equal(("my-app", "Add a dark mode toggle to settings"), (s.Project, s.Detail));

        // Each step fires through the scheduler: 2 seconds to the edit, 2 more to a demo approval.
        _scheduler.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal("Edit: src/Settings.tsx", s.Detail);
        _scheduler.Advance(TimeSpan.FromSeconds(2));
        var req = Assert.Single(_store.Approvals);
        Assert.Equal(("Bash", "npm test", true), (req.Tool, req.Detail, req.IsDemo));

        // Allowing it finishes the session 1.5 seconds later and raises Finished exactly once.
        _store.Resolve(req.Id, ApprovalDecision.Allow);
        _scheduler.Advance(TimeSpan.FromSeconds(1.5));
        Assert.Equal((SessionState.Done, "Dark mode toggle added and tests pass."), (s.State, s.Detail));
        Assert.Equal(1, finished);
        // Eight more seconds remove the demo session, and none of it counts as a real event or in
        // the stats.
        _scheduler.Advance(TimeSpan.FromSeconds(8));
        Assert.Empty(_store.SortedSessions);
        Assert.Equal(0, _store.RealEventCount);
        Assert.Equal(0, _stats.Today(Stats.Kind.TasksDone) + _stats.Today(Stats.Kind.Approvals));
    }
}
