/*
 * Suggests up to eight frequently visited sites from browsing history, skipping sites already
 * bookmarked, ranked by visit count and then by most recent visit.
 */
namespace Hop.Core;

public static class FrequentSites
{
    public static IReadOnlyList<Bookmark> FromHistory(IEnumerable<HistoryEntry> history, IEnumerable<Bookmark> bookmarks)
    {
        // Bookmarked sites reduced to the same origin form, so a bookmark for any page on a site
        // hides that whole site.
        var pinned = bookmarks.Select(item => Site(item.Url)).Where(site => site is not null).ToHashSet();
        return history.Select(entry => new { entry, site = Site(entry.Url) })
            .Where(item => item.site is not null && !pinned.Contains(item.site))
            .GroupBy(item => item.site!)
            .OrderByDescending(group => group.Count()).ThenByDescending(group => group.Max(item => item.entry.VisitedAt))
            .Take(8)
            .Select(group => new Bookmark { Title = new Uri(group.Key).IdnHost, Url = group.Key })
            .ToArray();
    }

    private static string? Site(string input)
    {
        // Only absolute http or https URLs without user info count; anything else returns null and
        // is dropped.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) return null;
        return uri.GetLeftPart(UriPartial.Authority) + "/";
    }
}
