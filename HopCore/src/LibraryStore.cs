using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// Bookmarks, history, downloads and settings, kept in library.json. Library changes save at once;
/// settings changes (Settings, Provider) wait for the caller's Save.
/// </summary>
public sealed class LibraryStore
{
    // The file's shape; property names are the JSON names.
    sealed class Library
    {
        public BrowserSettings Settings { get; set; } = new();
        public List<Bookmark> Bookmarks { get; set; } = [];
        public List<HistoryEntry> History { get; set; } = [];
        public List<DownloadRecord> Downloads { get; set; } = [];
    }

    readonly string _path;
    readonly Library _library;

    LibraryStore(string path, Library library) => (_path, _library) = (path, library);

    /// <summary>
    /// A missing file is an empty library. The file is not created here, so App can still tell a
    /// first run by its absence.
    /// </summary>
    public static LibraryStore Load(string path) => new(path,
        File.Exists(path) ? JsonSerializer.Deserialize<Library>(File.ReadAllText(path)) ?? new() : new());

    public BrowserSettings Settings => _library.Settings;
    // Oldest first, in the order they were starred.
    public IReadOnlyList<Bookmark> Bookmarks => _library.Bookmarks;
    // Newest first; every visit is kept, since frequent sites count them.
    public IReadOnlyList<HistoryEntry> History => _library.History;
    public IReadOnlyList<DownloadRecord> Downloads => _library.Downloads;

    public void Save()
    {
        JsonFile.Write(_path, _library);
    }

    public bool IsBookmarked(string url) => _library.Bookmarks.Any(bookmark => bookmark.Url == url);

    /// <summary>
    /// Adds the page, or removes it when already starred; true means it was added.
    /// </summary>
    public bool ToggleBookmark(string url, string title, long addedAt)
    {
        var added = !IsBookmarked(url);
        if (added) _library.Bookmarks.Add(new Bookmark { Title = title, Url = url, AddedAt = addedAt });
        else _library.Bookmarks.RemoveAll(bookmark => bookmark.Url == url);
        Save();
        return added;
    }

    public void RemoveBookmark(string url)
    {
        if (_library.Bookmarks.RemoveAll(bookmark => bookmark.Url == url) > 0) Save();
    }

    public void Visit(string title, string url, long visitedAt)
    {
        _library.History.Insert(0, new HistoryEntry(title, url, visitedAt));
        Save();
    }

    /// <summary>
    /// The title often arrives after the visit was recorded, so only the newest visit of the URL
    /// takes it.
    /// </summary>
    public void UpdateLatestTitle(string url, string title)
    {
        var index = _library.History.FindIndex(entry => entry.Url == url);
        if (index < 0 || _library.History[index].Title == title) return;
        _library.History[index] = _library.History[index] with { Title = title };
        Save();
    }

    public void RememberDownload(DownloadRecord record)
    {
        // Newest first, like history.
        _library.Downloads.Insert(0, record);
        Save();
    }

    public void UpdateDownload(string id, string state)
    {
        var record = _library.Downloads.FirstOrDefault(download => download.Id == id);
        if (record == null || record.State == state) return;
        record.State = state;
        Save();
    }

    public void RemoveDownload(string id)
    {
        if (_library.Downloads.RemoveAll(download => download.Id == id) > 0) Save();
    }

    public void ClearHistory()
    {
        _library.History.Clear();
        Save();
    }

    /// <summary>
    /// Per-site choices: ad-blocking overrides and sites never translated.
    /// </summary>
    public void ClearSitePreferences()
    {
        Settings.SiteBlocking.Clear();
        Settings.NeverTranslateSites.Clear();
        Save();
    }

    /// <summary>
    /// The saved model and endpoint of a provider, added empty on first use.
    /// </summary>
    public ProviderSettings Provider(string id)
    {
        if (!Settings.Providers.TryGetValue(id, out var provider)) Settings.Providers[id] = provider = new();
        return provider;
    }

    // A language is in at most one of the two lists, so the latest choice is the one that holds.
    public void AddAlwaysTranslate(string language) => Add(Settings.AlwaysTranslate, language, Settings.NeverTranslate);
    public void AddNeverTranslate(string language) => Add(Settings.NeverTranslate, language, Settings.AlwaysTranslate);
    public void AddNeverTranslateSite(string host) => Add(Settings.NeverTranslateSites, host, []);

    void Add(List<string> list, string value, List<string> opposite)
    {
        opposite.Remove(value);
        if (!list.Contains(value)) list.Add(value);
        Save();
    }
}
