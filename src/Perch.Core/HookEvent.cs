/*
 * One hook event as an agent sent it: the agent, the event name, the session id, the working
 * folder and the host app, plus the raw JSON payload that the typed properties read from.
 */
using System.Text.Json.Nodes;

namespace Perch.Core;

/// <summary>A hook event from an agent, with typed access to the payload fields the store reads.</summary>
public sealed class HookEvent
{
    /// <summary>The tool_input fields that say what a tool is about to do, most telling first.</summary>
    private static readonly string[] SummaryKeys = { "command", "file_path", "path", "pattern", "url" };

    private readonly JsonObject? _raw;

    public HookEvent(AgentKind agent, string name, string sessionId, string? cwd, JsonObject? raw, string? hostApp)
    {
        Agent = agent;
        Name = name;
        SessionId = sessionId;
        Cwd = cwd;
        _raw = raw;
        HostApp = hostApp;
    }

    public AgentKind Agent { get; }

    public string Name { get; }

    public string SessionId { get; }

    public string? Cwd { get; }

    /// <summary>The terminal or editor process the agent runs in, when the relay could tell.</summary>
    public string? HostApp { get; }

    public string? Prompt => String("prompt");

    public string? ToolName => String("tool_name");

    public string? NotificationType => String("notification_type");

    public string? Message => String("message");

    public string? LastAssistantMessage => String("last_assistant_message");

    /// <summary>The one telling field of tool_input, such as the command or the file path, or null.</summary>
    public string? ToolSummary
    {
        get
        {
            if (_raw?["tool_input"] is not JsonObject input)
            {
                return null;
            }
            foreach (var key in SummaryKeys)
            {
                if (Text(input[key]) is { } value)
                {
                    return value;
                }
            }
            return null;
        }
    }

    /// <summary>The summary field, else the whole tool_input as compact JSON, so an approval always says what is asked.</summary>
    public string? ToolDetail => ToolSummary ?? _raw?["tool_input"]?.ToJsonString();

    /// <summary>The payload's field when it is a non-empty string, else null.</summary>
    public string? String(string key) => Text(_raw?[key]);

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
