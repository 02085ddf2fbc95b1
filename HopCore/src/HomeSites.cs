/*
 * Chooses up to four home-page shortcuts from bookmarks and then frequent sites, with built-in
 * defaults when none qualify, and loads a JSON site catalog searchable by name, URL or alias.
 */
using System.Text.Json;

namespace Hop.Core;

public sealed record HomeShortcut(string Title, string Url, string Host)
{
    /// <summary>
    /// Takes the first whole text element, so a combining mark or surrogate pair stays with its
    /// base character.
    /// </summary>
    public string Initial => System.Globalization.StringInfo.GetNextTextElement(Title).ToUpperInvariant();

    public static IReadOnlyList<HomeShortcut> ForLibrary(IEnumerable<Bookmark> bookmarks, IEnumerable<HistoryEntry> history)
    {
        var shortcuts = new List<HomeShortcut>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pinnedBookmarks = bookmarks.ToArray();
        var frequent = FrequentSites.FromHistory(history, pinnedBookmarks);
        // Bookmarks come first, so they fill the four slots before any frequent site.
        foreach (var (title, url) in pinnedBookmarks.Concat(frequent).Select(item => (item.Title, item.Url)))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0) continue;
            if (!seen.Add(uri.IdnHost)) continue;
            var host = uri.IdnHost.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.IdnHost[4..] : uri.IdnHost;
            // A missing title, or one equal to the URL, falls back to the shortened host.
            shortcuts.Add(new HomeShortcut(string.IsNullOrWhiteSpace(title) || title == url ? host : title.Trim(), url, host));
            if (shortcuts.Count == 4) break;
        }
        // The defaults appear only when no shortcut qualified at all, not to pad a shorter list.
        return shortcuts.Count == 0 ? Defaults : shortcuts;
    }

    private static readonly HomeShortcut[] Defaults =
    [
        new("Wikipedia", "https://www.wikipedia.org/", "wikipedia.org"),
        new("GitHub", "https://github.com/", "github.com"),
        new("Bing", "https://www.bing.com/", "bing.com"),
        new("Microsoft", "https://www.microsoft.com/", "microsoft.com")
    ];
}

public sealed record HomeSite(string Name, string Url, string[] Aliases);

public sealed class HomeSiteCatalog
{
    private readonly IReadOnlyList<HomeSite> _sites;
    private HomeSiteCatalog(IReadOnlyList<HomeSite> sites) { _sites = sites; }
    public static HomeSiteCatalog Read(Stream json)
    {
        var sites = JsonSerializer.Deserialize<HomeSite[]>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
        // Entries without a name or with a non-http(s) or user-info URL are dropped; a null JSON
        // result gives an empty catalog.
        return new(sites.Where(site => !string.IsNullOrWhiteSpace(site.Name) && Uri.TryCreate(site.Url, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && uri.UserInfo.Length == 0).ToArray());
    }
    public IReadOnlyList<HomeSite> Search(string query)
    {
        var q = query.Trim();
        // Null aliases count as none, and a blank query matches every site, since any string
        // contains the empty string.
        return _sites.Where(site => Contains(site.Name) || Contains(site.Url) || (site.Aliases ?? []).Any(Contains)).ToArray();
        bool Contains(string text) => text.Contains(q, StringComparison.OrdinalIgnoreCase);
    }
}
