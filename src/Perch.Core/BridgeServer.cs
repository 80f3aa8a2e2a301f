/*
 * The app's end of the relay. It listens on 127.0.0.1 on a port the system picks and writes that
 * port to the bridge file, where perch-hook finds it. Each connection carries one line: the
 * agent's hook JSON with "perch_agent" and, when known, "perch_host_app" added. Every store call
 * goes through the scheduler, since the store takes no locks. A PermissionRequest waits for its
 * decision, which goes back as one line: allow, deny or terminal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Perch.Core;

/// <summary>Takes hook events from perch-hook over the loopback and hands them to the store.</summary>
public sealed class BridgeServer
{
    private readonly SessionStore _store;
    private readonly IScheduler _scheduler;
    private readonly PerchPaths _paths;
    private TcpListener? _listener;

    public BridgeServer(SessionStore store, IScheduler scheduler, PerchPaths paths)
    {
        _store = store;
        _scheduler = scheduler;
        _paths = paths;
    }

    /// <summary>Listens and publishes the port; throws when it cannot listen.</summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listener = listener;
        Directory.CreateDirectory(_paths.PerchDir);
        File.WriteAllText(_paths.BridgeFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
        _ = Accept(listener);
    }

    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        File.Delete(_paths.BridgeFile);
    }

    private async Task Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception) when (_listener != listener)
            {
                // Stop ends the wait with an exception; that is the way out of the loop.
                return;
            }
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var line = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync().ConfigureAwait(false);
                if (line is null || JsonNode.Parse(line) is not JsonObject payload
                    || Enum.GetValues<AgentKind>().Where(a => a.Id() == (string?)payload["perch_agent"]).ToList() is not [var agent]
                    || (string?)payload["hook_event_name"] is not { } name || (string?)payload["session_id"] is not { } sessionId)
                {
                    return;
                }
                var e = new HookEvent(agent, name, sessionId, (string?)payload["cwd"], payload, (string?)payload["perch_host_app"]);
                if (name != "PermissionRequest")
                {
                    _scheduler.Post(() => _store.Handle(e));
                    return;
                }
                var decision = new TaskCompletionSource<ApprovalDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
                _scheduler.Post(() =>
                {
                    if (_store.Settings.ApproveFromPerch)
                    {
                        _store.RequestApproval(e, d => decision.TrySetResult(d));
                    }
                    else
                    {
                        _store.Handle(e);
                        decision.TrySetResult(ApprovalDecision.Terminal);
                    }
                });
                var answer = Encoding.UTF8.GetBytes((await decision.Task.ConfigureAwait(false)).ToString().ToLowerInvariant() + "\n");
                await stream.WriteAsync(answer).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error("bridge: " + ex.Message);
            }
        }
    }
}
