using System.Globalization;
using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// The workbench records of all studios, kept in one JSON file. A missing file is an empty store.
/// The window, the MCP tools and the reminder loop share one instance, so every access takes the
/// lock.
/// </summary>
public sealed class StudioStore
{
    public static IReadOnlyList<string> Kinds { get; } = ["job", "creator", "commerce", "developer"];

    // The editor starts a new record at the first state.
    public static IReadOnlyList<string> States(string studio) => studio switch
    {
        "job" => ["applied", "interview", "offer", "closed"],
        "creator" => ["draft", "planned", "scheduled", "published"],
        "commerce" => ["draft", "listed", "soldout"],
        "developer" => ["planned", "building", "testing", "released"],
        _ => []
    };

    readonly string _path;
    readonly List<StudioRecord> _records;

    public StudioStore(string path)
    {
        _path = path;
        _records = File.Exists(path) ? JsonSerializer.Deserialize<List<StudioRecord>>(File.ReadAllText(path)) ?? [] : [];
    }

    public IReadOnlyList<StudioRecord> List(string studio)
    {
        lock (_records) return _records.Where(record => record.Studio == studio).ToArray();
    }

    /// <summary>
    /// Adds a record (null id) or replaces the one with that id. The due text is read as local
    /// time unless it names an offset ("yyyy-MM-dd HH:mm" from the editor, free text from MCP); a
    /// URL may be empty. With keepListing a null listing leaves the stored one alone, so
    /// studio_save does not drop a product's stock; the commerce editor always sends its listing
    /// and passes false.
    /// </summary>
    public StudioRecord Save(string studio, string? id, string title, string state, string url, string notes,
        string? due = null, CommerceListing? listing = null, bool keepListing = true)
    {
        DateTimeOffset parsed = default;
        if (string.IsNullOrWhiteSpace(title) || !States(studio).Contains(state)
            || url.Trim().Length > 0 && !(Uri.TryCreate(url.Trim(), UriKind.Absolute, out var link) && link.Scheme is "http" or "https")
            || due != null && !DateTimeOffset.TryParse(due, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
            throw new ArgumentException("Check the title, status, URL, and date.");
        DateTimeOffset? when = due is null ? null : parsed.ToUniversalTime();
        lock (_records)
        {
            var index = id is null ? -1 : _records.FindIndex(record => record.Studio == studio && record.Id == id);
            if (id != null && index < 0) throw new KeyNotFoundException("Unknown record.");
            var old = index < 0 ? null : _records[index];
            var now = DateTimeOffset.UtcNow;
            // AppliedAt marks the moment a job record enters "applied"; later moves keep it, so the
            // application still counts for its day.
            var applied = studio == "job" && state == "applied" && old?.State != "applied" ? now : old?.AppliedAt;
            var saved = new StudioRecord(old?.Id ?? Guid.NewGuid().ToString("N"), studio, title.Trim(), state, url.Trim(), notes,
                when, now, old?.Notified, listing ?? (keepListing ? old?.Listing : null), old?.Metrics, old?.SiteCheck, applied);
            // An edit keeps the record's place in the picker; new records come first.
            if (index < 0) _records.Insert(0, saved); else _records[index] = saved;
            Write();
            return saved;
        }
    }

    public bool Delete(string studio, string id)
    {
        lock (_records)
        {
            if (_records.RemoveAll(record => record.Studio == studio && record.Id == id) == 0) return false;
            Write();
            return true;
        }
    }

    public void RecordMetrics(string? id, CreatorMetrics metrics)
    {
        lock (_records)
        {
            var index = _records.FindIndex(record => record.Studio == "creator" && record.Id == id);
            if (index < 0) throw new KeyNotFoundException("Unknown plan.");
            _records[index] = _records[index] with { Metrics = metrics };
            Write();
        }
    }

    /// <summary>
    /// The check ran against url, so it is dropped when the project was deleted or its URL changed
    /// meanwhile.
    /// </summary>
    public void RecordSiteCheck(string id, string url, SiteObservation observation)
    {
        lock (_records)
        {
            var index = _records.FindIndex(record => record.Studio == "developer" && record.Id == id && record.Url == url);
            if (index < 0) return;
            _records[index] = _records[index] with { SiteCheck = observation };
            Write();
        }
    }

    /// <summary>
    /// Job and creator records whose due time has passed and that were not notified since. A
    /// rescheduled due is later than the old notice, so it fires again. Returns a copy, because
    /// the caller marks records while it iterates.
    /// </summary>
    public IEnumerable<StudioRecord> DueReminders(DateTimeOffset now)
    {
        lock (_records)
            return _records.Where(record => record.Studio is "job" or "creator" && record.Due <= now
                && !(record.Notified >= record.Due)).ToArray();
    }

    public void MarkNotified(StudioRecord record, DateTimeOffset now)
    {
        lock (_records)
        {
            var index = _records.FindIndex(entry => entry.Studio == record.Studio && entry.Id == record.Id);
            if (index < 0) return;
            _records[index] = _records[index] with { Notified = now };
            Write();
        }
    }

    // "Today" is the local calendar day, as the user asks it.
    public int ApplicationsToday(DateTimeOffset now)
    {
        lock (_records)
            return _records.Count(record => record.Studio == "job" && record.AppliedAt?.ToLocalTime().Date == now.ToLocalTime().Date);
    }

    void Write()
    {
        JsonFile.Write(_path, _records);
    }
}
