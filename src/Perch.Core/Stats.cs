/*
 * Keeps per-day counts in a JSON dictionary file, rewriting the file on every Bump and raising
 * Changed.
 */
using System.Text.Json;

namespace Perch.Core;

/// <summary>Per-day counts kept in a small JSON file; entries older than a week are dropped.</summary>
public sealed class Stats
{
    public enum Kind
    {
        TasksDone,
        Approvals,
        Answers,
    }

    private readonly string _path;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Keys are the local date followed by a dash and the kind name, such as a date then
    /// -TasksDone.
    /// </summary>
    private Dictionary<string, int> _counts = new();

    public Stats(string path, Func<DateTime>? now = null)
    {
        _path = path;
        _now = now ?? (() => DateTime.Now);
        try
        {
            if (File.Exists(path))
            {
                _counts = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path)) ?? new();
            }
        }
        catch
        {
            // An unreadable file starts the counts empty, and the next Bump overwrites it.
            _counts = new();
        }
    }

    /// <summary>Raised after every count change.</summary>
    public event Action? Changed;

    private string Key(Kind k) => $"{_now():yyyy-MM-dd}-{k}";

    public int Today(Kind k) => _counts.TryGetValue(Key(k), out var n) ? n : 0;

    public void Bump(Kind k)
    {
        var key = Key(k);
        _counts[key] = Today(k) + 1;
        var cutoff = _now().AddDays(-7).ToString("yyyy-MM-dd");
        foreach (var stale in new List<string>(_counts.Keys))
        {
            // Ordinal comparison works because keys start with the date; the cutoff day's own keys
            // are longer than the cutoff string and survive.
            if (string.CompareOrdinal(stale, cutoff) < 0)
            {
                _counts.Remove(stale);
            }
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_counts));
        }
        catch
        {
        }
        Changed?.Invoke();
    }
}
