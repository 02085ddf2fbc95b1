using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// One reserved send: its message key, when it was reserved, and whether it was a BOSS résumé.
/// </summary>
public sealed record JobSend(string Key, DateTimeOffset At, bool Boss);

/// <summary>
/// Every send the job chat reserved, kept in one JSON file. A reservation is written before the
/// send and never removed, so a failed send is not retried and a message is answered at most once.
/// </summary>
public sealed class JobSendLedger
{
    readonly string _path;
    readonly List<JobSend> _sends;

    public JobSendLedger(string path)
    {
        _path = path;
        _sends = File.Exists(path) ? JsonSerializer.Deserialize<List<JobSend>>(File.ReadAllText(path)) ?? [] : [];
    }

    public bool Contains(string key)
    {
        lock (_sends) return _sends.Any(send => send.Key == key);
    }

    public bool HasBossSlot(DateTimeOffset now, int dailyLimit)
    {
        lock (_sends) return SendsOnDay(true, now) < dailyLimit;
    }

    /// <summary>
    /// A BOSS résumé passes its time; a text reply passes null and is counted at the current time.
    /// Either kind is refused for a known key or once limit sends of that kind fell on the same
    /// Beijing day.
    /// </summary>
    public bool Reserve(string key, DateTimeOffset? bossAt, int limit)
    {
        var at = bossAt ?? DateTimeOffset.UtcNow;
        lock (_sends)
        {
            if (_sends.Any(send => send.Key == key) || SendsOnDay(bossAt != null, at) >= limit) return false;
            _sends.Add(new(key, at, bossAt != null));
            JsonFile.Write(_path, _sends);
            return true;
        }
    }

    // BOSS counts its daily limit on the Beijing day.
    int SendsOnDay(bool boss, DateTimeOffset at) => _sends.Count(send => send.Boss == boss
        && send.At.ToOffset(JobPacing.Beijing).Date == at.ToOffset(JobPacing.Beijing).Date);
}
