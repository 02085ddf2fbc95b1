/*
 * Tests the library store against a temporary library.json and reloads the file to prove what
 * persists. Bookmark toggles, history clearing, site-preference clearing and download changes are
 * found after a reload without an explicit Save, while visits and settings are persisted by
 * calling Save. The settings checks cover per-site ad-blocking overrides and job schedule settings
 * in both their UI and assistant forms.
 */
using System.Text.Json;

namespace Hop.Core.Tests;

public sealed class LibraryStoreTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("hop-library-").FullName;
    /// <summary>
    /// Each test gets its own folder, so stores never share a file.
    /// </summary>
    string LibraryFile => Path.Combine(_folder, "library.json");

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void StarThenUnstarFillsAndEmptiesTheBookmarkBar()
    {
        var store = LibraryStore.Load(LibraryFile);
        Assert.True(store.Settings.ShowBookmarkBar);
        // Toggling returns true when it adds the bookmark and false when it removes it.
        Assert.True(store.ToggleBookmark("https://example.com/", "Example", 1));
        Assert.True(store.IsBookmarked("https://example.com/"));
        // A fresh load already sees the bookmark, so the toggle wrote the file.
        Assert.Equal("Example", Assert.Single(LibraryStore.Load(LibraryFile).Bookmarks).Title);
        Assert.False(store.ToggleBookmark("https://example.com/", "Example", 2));
        Assert.Empty(store.Bookmarks);
    }

    [Fact]
    public void VisitShowsInHistoryAndSurvivesSaveAndLoad()
    {
        var store = LibraryStore.Load(LibraryFile);
        // Loading alone leaves no file, which App reads as a first run.
        Assert.False(File.Exists(LibraryFile));
        store.Visit("", "https://a.example/", 1);
        store.Visit("", "https://b.example/", 2);
        // The title goes to the latest visit of that URL, and history loads newest first.
        store.UpdateLatestTitle("https://b.example/", "B");
        store.Save();
        var history = LibraryStore.Load(LibraryFile).History;
        Assert.Equal([new HistoryEntry("B", "https://b.example/", 2), new HistoryEntry("", "https://a.example/", 1)], history);
    }

    [Fact]
    public void ClearHistoryKeepsBookmarks()
    {
        var store = LibraryStore.Load(LibraryFile);
        store.ToggleBookmark("https://example.com/", "Example", 1);
        store.Visit("Example", "https://example.com/", 1);
        store.ClearHistory();
        // ClearHistory wrote the file itself, since no Save comes before this load.
        var loaded = LibraryStore.Load(LibraryFile);
        Assert.Empty(loaded.History);
        Assert.Single(loaded.Bookmarks);
    }

    [Fact]
    public void DownloadCompletesAndCanBeForgotten()
    {
        var store = LibraryStore.Load(LibraryFile);
        store.RememberDownload(new DownloadRecord { Id = "d1", Title = "a.zip", Path = "/tmp/a.zip", State = "running", StartedAt = 1 });
        store.UpdateDownload("d1", "complete");
        Assert.Equal("complete", Assert.Single(LibraryStore.Load(LibraryFile).Downloads).State);
        store.RemoveDownload("d1");
        Assert.Empty(LibraryStore.Load(LibraryFile).Downloads);
    }

    [Fact]
    public void SiteBlockingOverrideBeatsBlockAdsUntilSitePreferencesAreCleared()
    {
        var store = LibraryStore.Load(LibraryFile);
        // Blocking is off by default; a site turned off stays off after BlockAds is enabled, while
        // other sites and a null host follow BlockAds.
        Assert.False(store.Settings.BlockingEnabledFor("example.com"));
        store.Settings.BlockAds = true;
        store.Settings.SetSiteBlocking("example.com", false);
        Assert.False(store.Settings.BlockingEnabledFor("example.com"));
        Assert.True(store.Settings.BlockingEnabledFor("other.com"));
        Assert.True(store.Settings.BlockingEnabledFor(null));
        // Clearing site preferences removes the override and persists it without a Save.
        store.ClearSitePreferences();
        Assert.True(LibraryStore.Load(LibraryFile).Settings.BlockingEnabledFor("example.com"));
    }

    [Fact]
    public void ChangedSearchEngineAndModelSurviveLoad()
    {
        var store = LibraryStore.Load(LibraryFile);
        store.Settings.SearchEngine = "bing";
        store.Settings.AiProvider = "kimi";
        // Model choices are stored per provider and read back through ModelFor.
        store.Provider("kimi").Model = "kimi-k2";
        store.Save();
        var settings = LibraryStore.Load(LibraryFile).Settings;
        Assert.Equal(("bing", "kimi", "kimi-k2"), (settings.SearchEngine, settings.AiProvider, settings.ModelFor("kimi")));
    }

    [Fact]
    public void JobScheduleTakesTheUiAndMcpFormsAndRefusesBadOnes()
    {
        // The UI serializes the parsed clock text; an assistant sends JSON it writes itself.
        var schedule = new JobSchedule()
            .WithSetting("application_windows", JsonSerializer.Serialize(JobSchedule.ParseClockWindows("09:00–12:00, 14:00-24:00")))
            .WithSetting("application_weekdays", "[1,7]")
            .WithSetting("job.messageIntervalSeconds", "120")
            .WithSetting("job.bossDailyLimit", "5")
            .WithSetting("job.automaticMessageHandling", "True");
        // Windows are minutes after midnight: 09:00 is 540, 12:00 is 720, 14:00 is 840 and 24:00
        // is 1440; an en dash works as the separator.
        Assert.Equal([new JobWindow(540, 720), new JobWindow(840, 1440)], schedule.ApplicationWindows);
        Assert.Equal([1, 7], schedule.ApplicationWeekdays);
        // "True" for automatic message handling sets Enabled.
        Assert.Equal((120, 5, true), (schedule.MessageIntervalSeconds, schedule.BossDailyLimit, schedule.Enabled));
        Assert.Equal([new JobWindow(60, 90)], schedule.WithSetting("application_windows", """[{"start":60,"end":90}]""").ApplicationWindows);
        // Refused: a reversed or empty window list, clock text where JSON is expected, weekday 0,
        // repeated weekdays, a 60-second interval, a non-numeric limit, "yes" for a flag and an
        // unknown key.
        foreach (var (key, value) in new[] {
            ("application_windows", "[{\"start\":90,\"end\":60}]"), ("application_windows", "[]"), ("application_windows", "09:00"),
            ("application_weekdays", "[0]"), ("application_weekdays", "[2,2]"), ("job.messageIntervalSeconds", "60"),
            ("job.bossDailyLimit", "many"), ("job.automaticMessageHandling", "yes"), ("job.other", "1") })
            Assert.Throws<ArgumentException>(() => schedule.WithSetting(key, value));
        // Clock times need minutes, so "9-12" is refused.
        Assert.Throws<ArgumentException>(() => JobSchedule.ParseClockWindows("9-12"));
    }
}
