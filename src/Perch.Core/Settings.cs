/*
 * Holds the user's choices and round-trips them through one JSON file. Load always returns an
 * instance bound to its path and falls back to defaults when the file is missing or unreadable.
 * Save writes back to that path, and both pass values through Clamp first.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Perch.Core;

/// <summary>Everything the user decides on, kept in one small JSON file.</summary>
public sealed class Settings
{
    [JsonIgnore]
    private string? _path;

    public bool Onboarded { get; set; }

    public bool ApproveFromPerch { get; set; } = true;

    /// <summary>Stand down when the agent that asked is the front window, so an open terminal stays the interface.</summary>
    public bool ReleaseWhenLookingAtAgent { get; set; } = true;

    /// <summary>Hand back to the agent's own prompt if nobody answers, so a request can never hang.</summary>
    public double ApprovalWaitSeconds { get; set; } = 120;

    public bool AnnounceDone { get; set; } = true;

    public bool AutoHide { get; set; } = true;

    /// <summary>Where the pill sits along its dock, 0 to 1.</summary>
    public double PillPosition { get; set; } = 0.5;

    public bool AutoCheckUpdates { get; set; } = true;

    public DateTime? LastUpdateCheck { get; set; }

    public static Settings Load(string path)
    {
        Settings result;
        try
        {
            // A file holding only null also yields defaults; properties missing from the file keep
            // their initializer values.
            result = File.Exists(path)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new Settings()
                : new Settings();
        }
        catch (Exception ex)
        {
            Log.Error("settings unreadable, using defaults: " + ex.Message);
            result = new Settings();
        }
        // Binding the path here is what lets Save write; an instance built with new has no path,
        // and Save does nothing for it.
        result._path = path;
        result.Clamp();
        return result;
    }

    /// <summary>Written pretty-printed so a value can be read or typed by hand if need be.</summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public void Save()
    {
        if (_path is null)
        {
            return;
        }
        try
        {
            Clamp();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing a temporary file and moving it over the old one means a failed write leaves
            // the previous settings intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error("settings save failed: " + ex.Message);
        }
    }

    private void Clamp()
    {
        // A value parsed out of a hand-edited file must stay within sane bounds.
        if (ApprovalWaitSeconds < 10 || double.IsNaN(ApprovalWaitSeconds))
        {
            // For example, 5 or NaN becomes 120 and 900 becomes 590.
            ApprovalWaitSeconds = 120;
        }
        if (ApprovalWaitSeconds > 590)
        {
            ApprovalWaitSeconds = 590;
        }
        // NaN is checked first because Math.Clamp passes NaN through unchanged; after that, -0.2
        // becomes 0 and 1.5 becomes 1.
        if (double.IsNaN(PillPosition))
        {
            PillPosition = 0.5;
        }
        PillPosition = Math.Clamp(PillPosition, 0, 1);
    }
}
