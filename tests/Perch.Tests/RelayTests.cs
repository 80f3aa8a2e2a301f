/*
 * The relay end to end: the built perch-hook runs as an agent runs it, with the hook's JSON on its
 * standard input, against a bridge hosted here on a store over a temporary Perch folder.
 */
using System.Diagnostics;
using Perch.Core;

namespace Perch.Tests;

/// <summary>
/// Runs the real relay as a child process; with the ManualScheduler, anything posted through it
/// waits until the test calls RunPosted, so each test decides when the store sees an event.
/// </summary>
public sealed class RelayTests : IDisposable
{
    private const string Permission = """{"hook_event_name":"PermissionRequest","session_id":"s1","cwd":"/p/my-app","tool_name":"Bash","tool_input":{"command":"npm test"}}""";
    private readonly string _home = Directory.CreateTempSubdirectory("perch-relay").FullName;
    private readonly ManualScheduler _scheduler = new();
    private readonly SessionStore _store;
    private readonly BridgeServer _bridge;

    public RelayTests()
    {
        // perch-hook finds the bridge through PerchPaths.Default, which the child's HOME and XDG_DATA_HOME point here.
        var paths = new PerchPaths(_home, Path.Combine(_home, "data", "Perch"));
        _store = new SessionStore(_scheduler, Settings.Load(paths.SettingsFile));
        _bridge = new BridgeServer(_store, _scheduler, paths);
        _bridge.Start();
    }

    public void Dispose()
    {
        _bridge.Stop();
        Directory.Delete(_home, true);
    }

    private Process Relay(string json, string agent = "claude")
    {
        // Starts the built relay through dotnet, with the agent id as its one argument, exactly as
        // a hook would call it.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "perch-hook.dll"));
        start.ArgumentList.Add(agent);
        start.Environment["HOME"] = _home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(_home, "data");
        // Program.HostApp checks TERM_PROGRAM first, so removing it and setting WT_SESSION makes
        // every relay here report WindowsTerminal.
        start.Environment["WT_SESSION"] = "1";
        start.Environment.Remove("TERM_PROGRAM");
        var relay = Process.Start(start)!;
        relay.StandardInput.Write(json);
        // Closing standard input ends the relay's ReadToEnd, so it can parse the payload and go
        // on.
        relay.StandardInput.Close();
        return relay;
    }

    private static string Output(Process relay)
    {
        // Reading all output before waiting keeps the relay from blocking on a full output pipe;
        // Program returns 0 on every path, so another exit code means the process itself failed.
        var output = relay.StandardOutput.ReadToEnd();
        Assert.True(relay.WaitForExit(30_000));
        Assert.Equal(0, relay.ExitCode);
        return output;
    }

    [Fact]
    public void AnEventReachesTheStore()
    {
        var relay = Relay("""{"hook_event_name":"UserPromptSubmit","session_id":"s1","cwd":"/p/my-app","prompt":"hi"}""", "codex");
        // Not a PermissionRequest, so the relay returns right after writing and prints nothing.
        Assert.Equal("", Output(relay));
        // The session key joins the agent id and the session id, and the project is the last
        // folder of cwd.
        _scheduler.RunPosted();
        var s = _store.Session("codex:s1")!;
        Assert.Equal((SessionState.Working, "hi", "my-app", "WindowsTerminal"), (s.State, s.Detail, s.Project, s.HostApp));
    }

    [Theory]
    [InlineData(ApprovalDecision.Allow, """{"hookSpecificOutput":{"hookEventName":"PermissionRequest","decision":{"behavior":"allow"}}}""")]
    [InlineData(ApprovalDecision.Terminal, "")]
    public void APermissionRequestWaitsForTheAnswer(ApprovalDecision decision, string expected)
    {
        // The relay stays blocked reading the answer line while the request sits in the store.
        var relay = Relay(Permission);
        _scheduler.RunPosted();
        var request = Assert.Single(_store.Approvals);
        Assert.Equal(("npm test", "WindowsTerminal"), (request.Detail, _store.Session("claude:s1")!.HostApp));
        Assert.False(relay.HasExited);
        // Allow makes the relay print the PermissionRequest hook output; Terminal sends neither
        // allow nor deny, so it prints nothing and the agent asks in its own prompt.
        _store.Resolve(request.Id, decision);
        Assert.Equal(expected, Output(relay));
    }

    [Fact]
    public void WithApprovalsOffTheAgentAsksAtOnce()
    {
        // With approvals off no request is queued: the session only moves to NeedsYou and the
        // relay gets no allow or deny.
        _store.Settings.ApproveFromPerch = false;
        var relay = Relay(Permission);
        _scheduler.RunPosted();
        Assert.Equal("", Output(relay));
        Assert.Empty(_store.Approvals);
        Assert.Equal(SessionState.NeedsYou, _store.Session("claude:s1")!.State);
    }

    [Fact]
    public void WithoutTheAppTheAgentIsNotDisturbed()
    {
        // Whether the relay finds no port file or cannot connect, it prints nothing and exits 0;
        // text that is not JSON fails to parse inside the same catch.
        _bridge.Stop();
        Assert.Equal("", Output(Relay(Permission)));
        Assert.Equal("", Output(Relay("not json")));
    }
}
