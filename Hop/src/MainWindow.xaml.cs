/*
 * Runs the overlay layer that covers the page: searchable library lists (bookmarks, history,
 * downloads, suggested sites) and scrolling panels (settings, licenses, reader). ShowList and
 * ShowOverlayPanel set _panel, hide the active web view and the home and error layers, and then
 * fill the content. FillCurrentList switches on _panel, so other code can refresh whichever list
 * is open. Row buttons carry a LibraryRow as DataContext, and OnOverlayOpen and OnOverlayAction
 * branch on its Kind string. App.CurrentApp.Store supplies bookmarks, history, downloads and
 * settings, while _downloads maps download ids to live operations that can be cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;
using Hop.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Input;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;
using QRCoder;

namespace Hop;

public sealed partial class MainWindow
{
    private void OnOverlayOpen(object sender, RoutedEventArgs e)
    {
        // Header and empty rows also reach here, but their Kind matches no branch below, so
        // clicking them does nothing.
        if (sender is not Button { DataContext: LibraryRow row }) return;
        // A download row opens the saved file instead of navigating; OpenDownload returns quietly
        // unless the download is complete and the file still exists.
        if (row.Kind == "download") { OpenDownload(row.Key); return; }
        // Only keys that pass IsWeb are navigated; any other key leaves the overlay open and
        // unchanged.
        if ((row.Kind == "bookmark" || row.Kind == "history" || row.Kind == "site") && IsWeb(row.Key))
        {
            NavigateActive(row.Key); HideOverlay();
        }
    }

    private void OnOverlayAction(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: LibraryRow row }) return;
        // The bookmark row's action button is labelled Delete by FillBookmarks, so this branch
        // always removes.
        if (row.Kind == "bookmark")
        {
            App.CurrentApp.Store.RemoveBookmark(row.Key);
            FillBookmarks(); UpdateChrome();
        }
        else if (row.Kind == "site" && !_private && IsWeb(row.Key))
        {
            var store = App.CurrentApp.Store;
            // ToggleBookmark is called only when the site is not yet bookmarked, so a second click
            // on a row that has not been redrawn cannot undo the add. Private windows never add,
            // matching the button that FillSites hides there.
            if (!store.IsBookmarked(row.Key))
                store.ToggleBookmark(row.Key, row.Title, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The bookmark bar stays in view above the panel, so it is redrawn as on delete.
            FillSites(); UpdateChrome();
        }
        else if (row.Kind == "download")
        {
            var record = FindDownload(row.Key);
            if (record == null) return;
            // The button reads Cancel for running downloads and RemoveFromList otherwise, and this
            // branch follows the same split.
            if (record.State == "running")
            {
                // A live operation is cancelled and the list is not refilled here. A record stuck
                // at "running" with no operation in _downloads is marked failed directly, so it
                // can then be removed.
                if (_downloads.TryGetValue(record.Id, out var op))
                {
                    // Exceptions from Cancel are swallowed so the click handler never throws.
                    try { op.Cancel(); } catch (Exception) { }
                }
                else
                {
                    App.CurrentApp.Store.UpdateDownload(record.Id, "failed");
                    FillDownloads();
                }
            }
            else
            {
                // Only the list entry and any tracked operation are dropped; the file at
                // record.Path is not touched.
                App.CurrentApp.Store.RemoveDownload(record.Id);
                _downloads.Remove(record.Id);
                FillDownloads();
            }
        }
    }

    private void ShowBookmarks() => ShowList(PanelKind.Bookmarks, "Bookmarks", search: true, extraKey: null);
    private void OnHomeSites(object sender, RoutedEventArgs e) => ShowSites();
    private void ShowSites() => ShowList(PanelKind.Sites, "HomeSites", search: true, extraKey: null);
    private void ShowHistory() => ShowList(PanelKind.History, "History", search: true, extraKey: "ClearHistory");
    private void ShowDownloads()
    {
        // When the downloads panel is already open, only the rows are refreshed, which keeps
        // ShowList from hiding the translation and resetting the query again.
        if (_panel != PanelKind.Downloads) ShowList(PanelKind.Downloads, "Downloads", search: false, extraKey: null);
        else FillDownloads();
    }

    private void ShowList(PanelKind kind, string titleKey, bool search, string? extraKey)
    {
        HideTranslation();
        // Each panel switch clears the filter, so the new list starts unfiltered.
        _panel = kind; _overlayQuery = "";
        OverlayTitle.Text = L10n.Get(titleKey);
        OverlaySearch.Text = "";
        OverlaySearch.PlaceholderText = L10n.Get(kind == PanelKind.Sites ? "HomeSitesSearch" : "LibrarySearch");
        // The tools row appears if either the search box or the extra button is needed. Downloads
        // (no search, no extra) hides it entirely; History shows both the search box and
        // ClearHistory.
        OverlayTools.Visibility = search || extraKey != null ? Visibility.Visible : Visibility.Collapsed;
        OverlaySearch.Visibility = search ? Visibility.Visible : Visibility.Collapsed;
        if (extraKey == null) OverlayExtra.Visibility = Visibility.Collapsed;
        else { OverlayExtra.Visibility = Visibility.Visible; OverlayExtra.Content = L10n.Get(extraKey); }
        // The list and the scroll area are mutually exclusive; ShowOverlayPanel makes the opposite
        // choice.
        OverlayList.Visibility = Visibility.Visible;
        OverlayScroll.Visibility = Visibility.Collapsed;
        OverlayLayer.Visibility = Visibility.Visible;
        if (_active != null) _active.WebView.Visibility = Visibility.Collapsed;
        HomeLayer.Visibility = Visibility.Collapsed; ErrorLayer.Visibility = Visibility.Collapsed;
        // Filling comes last because FillCurrentList reads the _panel and _overlayQuery set above.
        FillCurrentList();
    }

    private void FillCurrentList()
    {
        // Settings, Licenses and Reader match no case, so calling this while one of them is open
        // changes nothing.
        switch (_panel)
        {
            case PanelKind.Bookmarks: FillBookmarks(); break;
            case PanelKind.History: FillHistory(); break;
            case PanelKind.Downloads: FillDownloads(); break;
            case PanelKind.Sites: FillSites(); break;
        }
    }

    private void FillSites()
    {
        try
        {
            var store = App.CurrentApp.Store;
            // The raw _overlayQuery is passed without trimming, unlike FillBookmarks.
            var rows = SuggestedSites.Value.Search(_overlayQuery).Select(site => new LibraryRow
            {
                Kind = "site", Title = site.Name, Key = site.Url, Subtitle = site.Url,
                ActionText = L10n.Get("AddBookmark"),
                ActionVisibility = !_private && !store.IsBookmarked(site.Url)
                    ? Visibility.Visible : Visibility.Collapsed
            }).ToArray();
            // Any empty result shows NoMatches, even with an empty query.
            OverlayList.ItemsSource = rows.Length == 0 ? new[] { EmptyRow("NoMatches") } : rows;
        }
        catch (Exception) { OverlayList.ItemsSource = new[] { EmptyRow("OperationFailed") }; }
    }

    private void FillBookmarks()
    {
        // The query is trimmed, and a blank query lists every bookmark. Matching is
        // case-insensitive against title or URL, so "Wiki" matches a URL that contains
        // "wikipedia".
        var query = _overlayQuery.Trim(); var rows = new System.Collections.Generic.List<LibraryRow>();
        foreach (var bookmark in App.CurrentApp.Store.Bookmarks)
            if (query.Length == 0 || bookmark.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                bookmark.Url.Contains(query, StringComparison.OrdinalIgnoreCase))
                rows.Add(new LibraryRow { Title = string.IsNullOrWhiteSpace(bookmark.Title) ? bookmark.Url : bookmark.Title,
                    Subtitle = bookmark.Url, Key = bookmark.Url, Kind = "bookmark", ActionText = L10n.Get("Delete"), ActionVisibility = Visibility.Visible });
        // The empty message depends on whether a filter is active: NoBookmarks with no query,
        // NoMatches otherwise.
        if (rows.Count == 0) rows.Add(EmptyRow(query.Length == 0 ? "NoBookmarks" : "NoMatches"));
        OverlayList.ItemsSource = rows;
    }

    private void FillHistory()
    {
        // Entries are bucketed into Today, Yesterday and Earlier against the current local time
        // and time zone.
        var sections = HistoryGroups.Sections(App.CurrentApp.Store.History, _overlayQuery,
            DateTimeOffset.Now, TimeZoneInfo.Local);
        var rows = new System.Collections.Generic.List<LibraryRow>();
        // Only entry rows count toward HistoryDisplayLimit; header rows do not. With a limit of 3
        // and two sections of 2 entries each, the rows are header, e1, e2, header, e3. A section
        // that starts once the limit is reached gets no header.
        var shown = 0;
        foreach (var section in sections)
        {
            if (shown >= HistoryDisplayLimit) break;
            rows.Add(new LibraryRow { Title = BucketTitle(section.Bucket), Kind = "header" });
            foreach (var entry in section.Entries)
            {
                if (shown >= HistoryDisplayLimit) break;
                rows.Add(new LibraryRow { Title = string.IsNullOrWhiteSpace(entry.Title) ? entry.Url : entry.Title,
                    Subtitle = entry.Url, Key = entry.Url, Kind = "history" });
                shown++;
            }
        }
        if (shown == 0) rows.Add(EmptyRow(_overlayQuery.Trim().Length == 0 ? "NoHistory" : "NoMatches"));
        OverlayList.ItemsSource = rows;
    }

    private void FillDownloads()
    {
        // Rows keep the store's order; the subtitle is the state label, two spaces, then the path.
        var rows = App.CurrentApp.Store.Downloads.Select(download =>
        {
            var running = download.State == "running";
            return new LibraryRow
            {
                Title = string.IsNullOrWhiteSpace(download.Title) ? download.Path : download.Title,
                Subtitle = DownloadStateText(download.State) + "  " + download.Path,
                Key = download.Id, Kind = "download",
                ActionText = running ? L10n.Get("Cancel") : L10n.Get("RemoveFromList"),
                ActionVisibility = Visibility.Visible
            };
        }).ToList();
        if (rows.Count == 0) rows.Add(EmptyRow("NoDownloads"));
        OverlayList.ItemsSource = rows;
    }

    /// <summary>
    /// Unlike ShowList, this leaves _overlayQuery alone and empties OverlayBody so the caller can
    /// add its own controls. It also calls UpdateChrome.
    /// </summary>
    private void ShowOverlayPanel(PanelKind panel, string titleKey)
    {
        HideTranslation();
        _panel = panel;
        OverlayTitle.Text = L10n.Get(titleKey);
        OverlayTools.Visibility = Visibility.Collapsed;
        OverlayList.Visibility = Visibility.Collapsed;
        OverlayScroll.Visibility = Visibility.Visible;
        OverlayBody.Children.Clear();
        OverlayLayer.Visibility = Visibility.Visible;
        if (_active != null) _active.WebView.Visibility = Visibility.Collapsed;
        HomeLayer.Visibility = Visibility.Collapsed; ErrorLayer.Visibility = Visibility.Collapsed;
        UpdateChrome();
    }

    private void ShowMoreSettings()
    {
        ShowOverlayPanel(PanelKind.Settings, "MoreSettings");
        // Private windows get no Back button or AI entries, but they still get the browsing,
        // passwords, data and about cards.
        if (!_private)
        {
            OverlayBody.Children.Add(ActionButton("Back", ShowSettings));
            AddAiControlDetails();
            OverlayBody.Children.Add(ActionButton("AiModelKey", ShowModelSettings));
        }
        var store = App.CurrentApp.Store;
        var browsingCard = SettingsCard("SettingsBrowsing");
        browsingCard.Children.Add(Body(L10n.Get("SearchEngine")));
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // The stored engine id is resolved together with the app region, and the matching item is
        // preselected in the loop below.
        var selectedEngine = SearchEngines.Parse(store.Settings.SearchEngine, App.CurrentApp.Region);
        // Setting SelectedItem during the loop can raise SelectionChanged, so this flag stops that
        // initial selection from being written back through UpdateSetting. The flag is cleared
        // once the items are added.
        var suppressEngine = true;
        foreach (var engine in SearchEngines.All)
        {
            var item = new ComboBoxItem { Content = engine.DisplayName, Tag = engine.Id };
            combo.Items.Add(item);
            if (engine.Id == selectedEngine.Id) combo.SelectedItem = item;
        }
        combo.SelectionChanged += (_, _) => { if (!suppressEngine && combo.SelectedItem is ComboBoxItem { Tag: string id }) UpdateSetting("search_engine", id); };
        suppressEngine = false; browsingCard.Children.Add(combo);
        browsingCard.Children.Add(SettingsToggle("HomeFrequentSites", store.Settings.ShowFrequentSites,
            value => UpdateSetting("show_frequent_sites", value ? "true" : "false")));
        // Unlike the other toggles, this writes store.Settings directly, saves, and redraws the
        // bookmark bar in this window.
        browsingCard.Children.Add(SettingsToggle("BookmarkBar", store.Settings.ShowBookmarkBar, value =>
        {
            store.Settings.ShowBookmarkBar = value;
            store.Save();
            RefreshBookmarkBar();
        }));
        var blockToggle = new ToggleSwitch
        {
            Header = L10n.Get("BlockAds"),
            OnContent = L10n.Get("SwitchOn"),
            OffContent = L10n.Get("SwitchOff"),
            IsOn = store.Settings.BlockAds,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Same guard as suppressEngine: only user toggles after construction reach UpdateSetting.
        var suppressBlock = true;
        blockToggle.Toggled += (_, _) =>
        {
            if (suppressBlock) return;
            UpdateSetting("block_ads", blockToggle.IsOn ? "true" : "false");
        };
        suppressBlock = false;
        browsingCard.Children.Add(blockToggle);
        browsingCard.Children.Add(Body(L10n.Get("BlockAdsDetail")));
        var passwordsCard = SettingsCard("PasswordsTitle");
        passwordsCard.Children.Add(Body(L10n.Get("PasswordsBody")));
        var dataCard = SettingsCard("SettingsData");
        // Both handlers use the Func<Task> overload of ActionButton, so their exceptions end in a
        // message instead of escaping.
        dataCard.Children.Add(ActionButton("ClearHistory", ClearHistoryAsync));
        dataCard.Children.Add(ActionButton("ClearData", ConfirmClearDataAsync));
        dataCard.Children.Add(ActionButton("Licenses", () => ShowLicenses()));
        var aboutCard = SettingsCard("About");
        aboutCard.Children.Add(Body(L10n.Format("AboutVersion", HopVersion.Current)));
        aboutCard.Children.Add(Body(L10n.Get("AboutPublisher")));
        aboutCard.Children.Add(Body(L10n.Get("AboutBody")));
        aboutCard.Children.Add(ActionButton("PrivacyPolicy", OpenPrivacyAsync));
        aboutCard.Children.Add(ActionButton("SendFeedback", FeedbackAsync));
        aboutCard.Children.Add(Body(L10n.Get("FeedbackHint")));
    }

    private void ShowLicenses()
    {
        // Unlike ShowOverlayPanel, this does not hide the web view, home or error layers; it
        // relies on them already being hidden, as they are when it is opened from settings.
        _panel = PanelKind.Licenses;
        OverlayTitle.Text = L10n.Get("Licenses");
        OverlayTools.Visibility = Visibility.Collapsed;
        OverlayList.Visibility = Visibility.Collapsed;
        OverlayScroll.Visibility = Visibility.Visible;
        OverlayBody.Children.Clear();
        var text = "";
        try
        {
            // A missing notices file or an IOException leaves the text empty, so the panel shows a
            // blank block. Other exception types are not caught here.
            if (File.Exists(BlockLists.NoticesPath)) text = File.ReadAllText(BlockLists.NoticesPath);
        }
        catch (IOException) { text = ""; }
        OverlayBody.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontFamily = new FontFamily("Consolas")
        });
        OverlayLayer.Visibility = Visibility.Visible;
    }

    private void ShowReader(Article article)
    {
        _panel = PanelKind.Reader;
        // The header falls back to the ReaderMode label, but the body still adds article.Title
        // even when it is blank.
        OverlayTitle.Text = string.IsNullOrWhiteSpace(article.Title) ? L10n.Get("ReaderMode") : article.Title;
        OverlayTools.Visibility = Visibility.Collapsed;
        OverlayList.Visibility = Visibility.Collapsed; OverlayScroll.Visibility = Visibility.Visible;
        OverlayBody.Children.Clear();
        OverlayBody.Children.Add(new TextBlock { Text = article.Title, FontSize = 28, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        OverlayBody.Children.Add(new TextBlock { Text = article.Text, FontSize = 16, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Margin = new Thickness(0, 8, 0, 0) });
        OverlayLayer.Visibility = Visibility.Visible;
        if (_active != null) _active.WebView.Visibility = Visibility.Collapsed;
        HomeLayer.Visibility = Visibility.Collapsed; ErrorLayer.Visibility = Visibility.Collapsed;
    }

    private async Task ConfirmClearDataAsync()
    {
        var dialog = new ContentDialog
        {
            Title = L10n.Get("ClearData"),
            Content = L10n.Get("ClearDataBody"),
            PrimaryButtonText = L10n.Get("Clear"),
            PrimaryButtonStyle = (Style)Microsoft.UI.Xaml.Application.Current.Resources["StudioDangerButtonStyle"],
            CloseButtonText = L10n.Get("Cancel"),
            XamlRoot = Root.XamlRoot,
        };
        // Any answer but the primary button, including closing the dialog, keeps the data.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await App.CurrentApp.ClearBrowsingDataAsync();
    }

    /// <summary>
    /// The WebView2 side of ClearDataBody: history, cookies, cache, site settings and saved
    /// passwords. Hop's own history and site settings are already gone; bookmarks, the download
    /// list and files stay. The normal windows share one profile, so each of them clears the same
    /// one.
    /// </summary>
    internal async Task AfterDataClearedAsync()
    {
        // The profile comes from the first tab whose CoreWebView2 exists. If none is initialized,
        // WebView2 data is not cleared from this window, but the lists below are still refreshed.
        var profile = _tabs.Select(tab => tab.WebView.CoreWebView2).FirstOrDefault(core => core != null)?.Profile;
        if (profile != null)
            await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.BrowsingHistory | CoreWebView2BrowsingDataKinds.Cookies
                | CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage
                | CoreWebView2BrowsingDataKinds.Settings | CoreWebView2BrowsingDataKinds.PasswordAutosave);
        // The open list and the home shortcuts showed the cleared history.
        FillCurrentList();
        UpdateChrome();
    }

    private async Task OpenPrivacyAsync()
    {
        const string url = HopVersion.PrivacyPolicyUrl;
        HideOverlay();
        // The policy opens in a new tab. If that tab or its core is unavailable, the active tab
        // navigates instead, and if neither exists nothing happens.
        var tab = await CreateTabAsync(true);
        if (tab?.WebView.CoreWebView2 != null) tab.WebView.CoreWebView2.Navigate(url);
        else if (_active?.WebView.CoreWebView2 != null) _active.WebView.CoreWebView2.Navigate(url);
    }

    private void OpenDownload(string? id)
    {
        var record = FindDownload(id);
        // ShellExecute hands the file to its associated program; only complete records whose file
        // still exists are opened.
        if (record == null || record.State != "complete" || !File.Exists(record.Path)) return;
        try { Process.Start(new ProcessStartInfo(record.Path) { UseShellExecute = true }); }
        catch (Exception) { ShowMessage(L10n.Get("DownloadFailed"), true); }
    }

    private static DownloadRecord? FindDownload(string? id)
    {
        // This is a linear scan that returns the first record whose Id equals id, or null if none
        // matches.
        foreach (var download in App.CurrentApp.Store.Downloads)
            if (download.Id == id) return download;
        return null;
    }

    /// <summary>
    /// Any state other than "complete" or "failed" is shown as running.
    /// </summary>
    private static string DownloadStateText(string state) => state switch
    {
        "complete" => L10n.Get("DownloadComplete"), "failed" => L10n.Get("DownloadFailed"), _ => L10n.Get("DownloadRunning")
    };

    /// <summary>
    /// Every bucket other than Today and Yesterday is titled Earlier.
    /// </summary>
    private static string BucketTitle(HistoryBucket bucket) => bucket switch
    {
        HistoryBucket.Today => L10n.Get("HistoryToday"),
        HistoryBucket.Yesterday => L10n.Get("HistoryYesterday"),
        _ => L10n.Get("HistoryEarlier")
    };

    /// <summary>
    /// Empty rows have no Key and the Kind "empty", so both row handlers ignore them.
    /// </summary>
    private static LibraryRow EmptyRow(string key) => new() { Title = L10n.Get(key), Kind = "empty" };

    /// <summary>
    /// The card is added to OverlayBody at once and its inner panel is returned for callers to
    /// fill. Cards therefore appear in the order this is called, and controls appear in the order
    /// they are added to each card.
    /// </summary>
    private StackPanel SettingsCard(string titleKey)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = L10n.Get(titleKey), FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        OverlayBody.Children.Add(new Border
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["StudioCardStyle"],
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = content
        });
        return content;
    }

    private static TextBlock Heading(string key) => new()
    { Text = L10n.Get(key), FontSize = 16, Margin = new Thickness(0, 16, 0, 4) };

    private static TextBlock Body(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

    /// <summary>
    /// Any exception from the awaited action is caught and reported with a message, so nothing
    /// escapes the async void click handler.
    /// </summary>
    private Button ActionButton(string key, Func<Task> action)
    {
        var button = new Button { Content = L10n.Get(key), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += async (_, _) => { try { await action(); } catch (Exception) { ShowMessage(L10n.Get("WebView2Missing"), true); } };
        return button;
    }

    /// <summary>
    /// This synchronous overload does not catch exceptions from the action.
    /// </summary>
    private Button ActionButton(string key, Action action)
    {
        var button = new Button { Content = L10n.Get(key), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += (_, _) => action();
        return button;
    }

    private static string WindowsVersionLabel()
    {
        // The result reads like "10.0.22631.0 (X64)": the full OS version string, then the
        // architecture enum name in parentheses.
        var version = Environment.OSVersion.Version.ToString();
        var arch = RuntimeInformation.OSArchitecture.ToString();
        return version + " (" + arch + ")";
    }
}
