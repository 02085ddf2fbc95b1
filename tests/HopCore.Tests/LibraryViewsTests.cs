/*
 * Tests the views built from library data: history split into Today, Yesterday and Earlier by
 * local date and filtered by text, home tiles from bookmarks and history, filtering and search in
 * the site catalog, and parsing of the reader page payload.
 */
using System.Text;
using System.Text.Json;

namespace Hop.Core.Tests;

public class LibraryViewsTests
{
    [Fact]
    public void HistorySectionsSplitAtLocalMidnightAndFilter()
    {
        // A fixed UTC+9 zone with no daylight saving keeps the midnight boundaries exact.
        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+9", TimeSpan.FromHours(9), "UTC+9", "UTC+9");
        // Builds a UTC+9 local time in May 2024 and returns it as Unix milliseconds.
        long At(int day, int hour, int minute) => new DateTimeOffset(2024, 5, day, hour, minute, 0, TimeSpan.FromHours(9)).ToUnixTimeMilliseconds();
        HistoryEntry[] entries =
        [
            new("Example", "https://example.com/", At(10, 0, 10)),
            new("News", "https://news.test/", At(9, 23, 50)),
            new("Old", "https://example.com/old", At(8, 23, 59)),
            new("Zero", "https://example.org/", 0),
        ];
        // Half an hour past local midnight, though still the 9th in UTC.
        var now = new DateTimeOffset(2024, 5, 10, 0, 30, 0, TimeSpan.FromHours(9));
        // Local 00:30 on the 10th puts 00:10 in Today, 23:50 on the 9th in Yesterday, and the 8th
        // plus the zero time in Earlier.
        var all = HistoryGroups.Sections(entries, "", now, zone);
        Assert.Equal([HistoryBucket.Today, HistoryBucket.Yesterday, HistoryBucket.Earlier], all.Select(s => s.Bucket));
        Assert.Equal(["Old", "Zero"], all[2].Entries.Select(e => e.Title));
        var found = HistoryGroups.Sections(entries, " EXAMPLE ", now, zone);
        // The query is trimmed, case-insensitive and matched against URLs; with no match on the
        // 9th, the Yesterday section is left out.
        Assert.Equal(["Example", "Old", "Zero"], found.SelectMany(s => s.Entries).Select(e => e.Title));
        Assert.DoesNotContain(found, s => s.Bucket == HistoryBucket.Yesterday);
    }

    [Fact]
    public void HomeTilesPutBookmarksFirstThenFrequentSites()
    {
        Bookmark[] bookmarks =
        [
            new() { Title = "", Url = "https://www.github.com/x" },
            new() { Title = " Docs ", Url = "https://docs.test/a" },
            new() { Title = "Script", Url = "javascript:alert(1)" },
        ];
        HistoryEntry[] history =
        [
            new("a", "https://news.test/1", 1), new("b", "https://news.test/2", 2),
            new("c", "https://docs.test/b", 3), new("d", "https://u:p@evil.test/", 4),
        ];
        var tiles = HomeShortcut.ForLibrary(bookmarks, history);
        // Bookmarks come first, titled by their trimmed title or else by the host without www, and
        // the javascript one is dropped; history then adds news.test, because docs.test is already
        // shown and the user-info URL is skipped.
        Assert.Equal([("github.com", "github.com"), ("Docs", "docs.test"), ("news.test", "news.test")], tiles.Select(t => (t.Title, t.Host)));
        // History tiles point at the site root.
        Assert.Equal("https://news.test/", tiles[2].Url);
        // An empty library falls back to four default tiles.
        Assert.Equal(["Wikipedia", "GitHub", "Bing", "Microsoft"], HomeShortcut.ForLibrary([], []).Select(t => t.Title));
    }

    [Fact]
    public void SiteCatalogKeepsWebSitesAndSearchesNamesUrlsAndAliases()
    {
        const string json = """
            [{"name":"Wikipedia","url":"https://www.wikipedia.org/","aliases":["wiki","维基"]},
             {"name":"Bad","url":"javascript:alert(1)","aliases":[]},
             {"name":"","url":"https://blank.test/"},
             {"name":"Docs","url":"https://docs.test/"}]
            """;
        // The javascript and unnamed entries are dropped, which leaves two sites.
        var catalog = HomeSiteCatalog.Read(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        Assert.Equal(["Wikipedia"], catalog.Search("维基").Select(s => s.Name));
        // Search matches aliases and also URLs, trimmed and case-insensitive.
        Assert.Equal(["Docs"], catalog.Search(" DOCS.test ").Select(s => s.Name));
        Assert.Equal(2, catalog.Search("").Count);
        Assert.Empty(catalog.Search("bad"));
    }

    [Fact]
    public void ReaderPayloadIsUnwrappedBoundedAndChecked()
    {
        var text = new string('a', 100);
        var wrapped = JsonSerializer.Serialize(JsonSerializer.Serialize(new { title = " T ", text }));
        // The payload may arrive as a JSON string that wraps the object; the title is trimmed.
        Assert.Equal(new Article("T", text), ArticleText.ParsePayload(wrapped));
        // Longer text is cut to MaxChars.
        Assert.Equal(ArticleText.MaxChars, ArticleText.ParsePayload(JsonSerializer.Serialize(new { text = new string('b', 30000) }))!.Text.Length);
        // Text of only 79 characters after trimming is refused, while the 100 above passes.
        Assert.Null(ArticleText.ParsePayload(JsonSerializer.Serialize(new { title = "T", text = new string('a', 79) + "     " })));
        // A non-string text, null, an array or broken JSON all give null.
        Assert.Null(ArticleText.ParsePayload(JsonSerializer.Serialize(new { text = 5 })));
        Assert.Null(ArticleText.ParsePayload("null"));
        Assert.Null(ArticleText.ParsePayload("[1]"));
        Assert.Null(ArticleText.ParsePayload("{broken"));
    }
}
