/*
 * The relay an agent's hook runs: perch-hook <agent id>, with the hook's JSON on standard input.
 * It adds the agent and, when it can tell, the terminal or editor around it, then hands the line
 * to the running app's bridge on 127.0.0.1. For a PermissionRequest it waits for the answer and
 * prints the agent's hook output for allow or deny; terminal prints nothing, so the agent asks in
 * its own prompt. Without a running app, or on any failure, it prints nothing and exits 0, so the
 * agent works exactly as before.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Perch.Core;

namespace Perch.Hook;

/// <summary>Entry point of perch-hook.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            if (JsonNode.Parse(Console.In.ReadToEnd()) is not JsonObject payload)
            {
                return 0;
            }
            payload["perch_agent"] = args[0];
            if (HostApp() is { } host)
            {
                payload["perch_host_app"] = host;
            }
            var portFile = PerchPaths.Default.BridgeFile;
            if (!File.Exists(portFile))
            {
                return 0;
            }
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(portFile).Trim()));
            using var stream = client.GetStream();
            stream.Write(Encoding.UTF8.GetBytes(payload.ToJsonString() + "\n"));
            if ((string?)payload["hook_event_name"] != "PermissionRequest")
            {
                return 0;
            }
            var answer = new StreamReader(stream, Encoding.UTF8).ReadLine()?.Trim();
            if (answer is "allow" or "deny")
            {
                Console.Out.Write(new JsonObject
                {
                    ["hookSpecificOutput"] = new JsonObject
                    {
                        ["hookEventName"] = "PermissionRequest",
                        ["decision"] = new JsonObject { ["behavior"] = answer },
                    },
                }.ToJsonString());
            }
        }
        catch
        {
            // Anything that goes wrong leaves the agent exactly as it would be without Perch.
        }
        return 0;
    }

    /// <summary>The terminal or editor process the agent runs in, as the app's front-window check names it.</summary>
    private static string? HostApp()
    {
        if (Environment.GetEnvironmentVariable("TERM_PROGRAM") == "vscode")
        {
            return "Code";
        }
        return Environment.GetEnvironmentVariable("WT_SESSION") is not null ? "WindowsTerminal" : null;
    }
}
