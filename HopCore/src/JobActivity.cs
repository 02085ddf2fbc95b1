using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// The recruiter messages the job chat has seen, kept in one JSON file. A missing file is an
/// empty log. The chat and the WeChat question share one instance, so every access takes the lock.
/// </summary>
public sealed class JobActivity
{
    readonly string _path;
    readonly List<RecruiterActivity> _entries;

    public JobActivity(string path)
    {
        _path = path;
        _entries = File.Exists(path) ? JsonSerializer.Deserialize<List<RecruiterActivity>>(File.ReadAllText(path)) ?? [] : [];
    }

    /// <summary>
    /// True only on the first sighting of a key, so each incoming message is handled once and
    /// counted once.
    /// </summary>
    public bool Observe(string key, string position, DateTimeOffset now)
    {
        lock (_entries)
        {
            if (_entries.Any(entry => entry.Key == key)) return false;
            _entries.Add(new(key, position, now));
            JsonFile.Write(_path, _entries);
            return true;
        }
    }

    // "Today" is the local calendar day, as the user asks it.
    public IReadOnlyList<RecruiterActivity> Today(DateTimeOffset now)
    {
        lock (_entries)
            return _entries.Where(entry => entry.Observed.ToLocalTime().Date == now.ToLocalTime().Date).ToArray();
    }
}
