/*
 * Sorts history into Today, Yesterday and Earlier by calendar day in a given time zone, then
 * builds the sections shown for an optional search query.
 */
namespace Hop.Core;

public sealed record HistoryEntry(string Title, string Url, long VisitedAt);
public sealed record HistorySection(HistoryBucket Bucket, IReadOnlyList<HistoryEntry> Entries);

public static class HistoryGroups
{
    public static HistoryBucket Bucket(long visitedAtUnixMs, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Zero or negative timestamps are treated as unknown and always land in Earlier.
        if (visitedAtUnixMs <= 0) return HistoryBucket.Earlier;
        // Both instants become dates in the same zone, so 00:10 now and a 23:30 visit the previous
        // evening give Yesterday.
        var localNow = TimeZoneInfo.ConvertTime(now, zone).Date;
        var visited = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(visitedAtUnixMs), zone).Date;
        if (visited == localNow) return HistoryBucket.Today;
        if (visited == localNow.AddDays(-1)) return HistoryBucket.Yesterday;
        return HistoryBucket.Earlier;
    }

    public static IReadOnlyList<HistorySection> Sections(IReadOnlyList<HistoryEntry> entries, string query, DateTimeOffset now, TimeZoneInfo zone)
    {
        var term = query.Trim();
        // A blank or whitespace-only query keeps every entry; otherwise matching is
        // case-insensitive on title or URL.
        var visible = term.Length == 0 ? entries : entries.Where(entry =>
            entry.Title.Contains(term, StringComparison.OrdinalIgnoreCase) || entry.Url.Contains(term, StringComparison.OrdinalIgnoreCase)).ToArray();
        var sections = new List<HistorySection>();
        // Fixed bucket order sets section order; entries keep their input order within a section,
        // and empty buckets are omitted.
        foreach (var bucket in new[] { HistoryBucket.Today, HistoryBucket.Yesterday, HistoryBucket.Earlier })
        {
            var grouped = visible.Where(entry => Bucket(entry.VisitedAt, now, zone) == bucket).ToArray();
            if (grouped.Length > 0) sections.Add(new HistorySection(bucket, grouped));
        }
        return sections;
    }
}
