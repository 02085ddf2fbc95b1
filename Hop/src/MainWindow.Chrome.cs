/*
 * Keeps the browser window's controls in step with the active tab and handles the window's own
 * commands. UpdateChrome is the hub: it reads `_active` and `_panel` and from them sets the
 * address text, loading state, bookmark star, web view and home/error layers, calling
 * UpdateNavButtons, RefreshBookmarkBar and RefreshHome along the way. Resource requests go through
 * ShouldBlock and, when blocked, BlockRequest. Downloads are redirected into the tab's folder and
 * tracked in the library store, with panel refreshes posted back through `_queue`. Keyboard
 * accelerators on Root share one `_alreadyRunning` gate, and closing the window cancels pending
 * work, closes every web view and removes a private window's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Hop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using Hop.Core;

namespace Hop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Recomputes all chrome from scratch rather than applying deltas, so it can be called
        /// after any state change (navigation, panel switch, bookmark toggle) without tracking what
        /// changed.
        /// </summary>
        private void UpdateChrome()
        {
            BrowserTab? tab = _active;
            // The address text is replaced only while the box is unfocused, so load events don't
            // overwrite what the user is typing. Non-web URLs such as about: or data: show as an
            // empty box.
            if (AddressBox.FocusState == FocusState.Unfocused)
                AddressBox.Text = IsWeb(tab?.Url) ? tab!.Url : "";
            bool loading = tab?.IsLoading == true;
            LoadingBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // While loading, the same button acts as Stop; ReloadOrStop checks the same IsLoading
            // flag, so icon and action agree.
            ReloadButton.Content = new SymbolIcon(loading ? Symbol.Cancel : Symbol.Refresh);
            ToolTipService.SetToolTip(ReloadButton, L10n.Get(loading ? "Stop" : "Reload"));
            if (tab != null)
            {
                tab.TitleBlock.Text = TabLabel(tab);
                // The web view is shown only when no panel is open and the tab holds an http(s)
                // URL; otherwise the home layer, error layer or panel takes its place.
                tab.WebView.Visibility = _panel == PanelKind.None && IsWeb(tab.Url)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            Title = WindowCaption();
            UpdateNavButtons();
            RefreshTranslation(tab);
            RefreshBookmarkBar();
            // The star shows whether the store already holds this URL. The button is disabled for
            // non-web pages, matching the guard in OnToggleBookmark.
            bool bookmarked = tab != null && IsWeb(tab.Url) && App.CurrentApp.Store.IsBookmarked(tab.Url);
            BookmarkButton.Content = new SymbolIcon(bookmarked ? Symbol.SolidStar : Symbol.OutlineStar);
            BookmarkButton.IsEnabled = tab != null && IsWeb(tab.Url);
            SetTip(BookmarkButton, bookmarked ? "RemoveBookmark" : "AddBookmark");
            // The home layer is for a tab on a non-web URL that did not fail. The error layer is
            // for a failed tab. Both are hidden while a panel is open.
            bool showHome = tab != null && !tab.Failed
                && !IsWeb(tab.Url) && _panel == PanelKind.None;
            HomeLayer.Visibility = showHome ? Visibility.Visible : Visibility.Collapsed;
            // The shortcuts are rebuilt only when the home layer is actually shown.
            if (showHome) RefreshHome();
            bool showError = tab != null && tab.Failed
                && _panel == PanelKind.None;
            ErrorLayer.Visibility = showError ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateNavButtons()
        {
            // With no active tab, or before CoreWebView2 is initialised, `core` is null and both
            // buttons end up disabled.
            CoreWebView2? core = _active?.WebView.CoreWebView2;
            BackButton.IsEnabled = core?.CanGoBack == true;
            ForwardButton.IsEnabled = core?.CanGoForward == true;
        }

        private void RefreshBookmarkBar()
        {
            var store = App.CurrentApp.Store;
            // The bar is hidden when the setting is off or there are no bookmarks; in that case
            // the children are left as they were.
            BookmarkScroll.Visibility = store.Settings.ShowBookmarkBar && store.Bookmarks.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            if (BookmarkScroll.Visibility != Visibility.Visible) return;
            // A cheap change check: the rebuild is skipped when Tag still holds the same first
            // bookmark instance and the child count equals the bookmark count. Only a change to
            // the first entry or to the count triggers a rebuild.
            if (ReferenceEquals(BookmarkBar.Tag, store.Bookmarks.FirstOrDefault())
                && BookmarkBar.Children.Count == store.Bookmarks.Count)
                return;
            BookmarkBar.Children.Clear();
            foreach (Bookmark bookmark in store.Bookmarks)
            {
                var item = new Button { Content = bookmark.Title, MaxWidth = 200 };
                ToolTipService.SetToolTip(item, bookmark.Url);
                // Each handler captures its own bookmark. It closes any overlay before navigating
                // the active tab, so the page is not left hidden behind it.
                item.Click += (_, _) =>
                {
                    HideOverlay();
                    NavigateActive(bookmark.Url);
                };
                BookmarkBar.Children.Add(item);
            }
            // Remembers the first bookmark instance for the next call's comparison.
            BookmarkBar.Tag = store.Bookmarks.FirstOrDefault();
        }

        private void RefreshHome()
        {
            LibraryStore store = App.CurrentApp.Store;
            // History-based frequent sites are dropped in private windows, for tabs that have an
            // Owner (the side OnToggleSpace treats as the AI space), or when the setting is off.
            // Bookmarks are still passed in every case.
            IReadOnlyList<HistoryEntry> recent = _private || _active?.Owner != null || !store.Settings.ShowFrequentSites
                ? Array.Empty<HistoryEntry>() : store.History;
            HomeBookmarks.ItemsSource = HomeShortcut.ForLibrary(store.Bookmarks, recent);
        }

        private void RememberVisit(BrowserTab tab, string? title)
        {
            // Only non-private, successfully loaded http(s) pages reach history. A null title is
            // stored as an empty string, and the time is in Unix milliseconds.
            if (_private || !IsWeb(tab.Url) || tab.Failed) return;
            App.CurrentApp.Store.Visit(title ?? "", tab.Url, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Returns true when a request should get an empty response. Unparsable or non-http(s)
        /// URIs, and hosts that canonicalise to null, are always let through. A top-level document
        /// request to the host being opened or currently shown is never blocked, so a listed site
        /// can still be visited directly. The page site comes from the active URL, falling back to
        /// the pending URL during a first load. Per-site settings are consulted before the blocker.
        /// </summary>
        private bool ShouldBlock(CoreWebView2WebResourceRequestedEventArgs args)
        {
            var settings = App.CurrentApp.Store.Settings;
            if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri? resource)
                || (resource.Scheme is not ("http" or "https")))
                return false;
            // IdnHost yields the ASCII (punycode) form of internationalised host names before
            // canonicalisation.
            var requestHost = HostNames.Canonical(resource.IdnHost);
            if (requestHost == null) return false;
            if (args.ResourceContext == CoreWebView2WebResourceContext.Document
                && (requestHost == HostOf(_pendingUrl) || requestHost == HostOf(_active?.Url)))
                return false;
            string? page = PageSite(_active?.Url) ?? PageSite(_pendingUrl);
            if (!settings.BlockingEnabledFor(page)) return false;
            return App.CurrentApp.Blocker.BlocksResource(requestHost, page, true);
        }

        /// <summary>
        /// The request is answered with an empty 200 text/plain body rather than left to fail, so
        /// the page receives a successful but empty resource.
        /// </summary>
        private static void BlockRequest(CoreWebView2 core,
            CoreWebView2WebResourceRequestedEventArgs args)
        {
            var empty = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            args.Response = core.Environment.CreateWebResourceResponse(
                empty, 200, "OK", "Content-Type: text/plain");
        }

        /// <summary>
        /// Video downloads started from owned tabs are cancelled without a record. Every other
        /// download is redirected into the tab's download folder. `Handled` suppresses WebView2's
        /// default download UI. The record is stored as "running", and the operation is kept in
        /// `_downloads` under the record's 32-hex-digit id.
        /// </summary>
        private void OnDownloadStarting(BrowserTab tab,
            CoreWebView2DownloadStartingEventArgs args)
        {
            if (tab.Owner != null && IsVideoDownload(args.DownloadOperation))
            {
                args.Cancel = true;
                return;
            }
            string folder = tab.DownloadFolder;
            Directory.CreateDirectory(folder);
            // Only the file-name part of WebView2's suggested path is kept, so the file always
            // lands in tab.DownloadFolder.
            string path = UniquePath(folder, Path.GetFileName(args.ResultFilePath));
            tab.NativeStatus = "Download: " + path;
            args.ResultFilePath = path;
            args.Handled = true;
            var record = new DownloadRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = Path.GetFileName(path),
                Path = path,
                State = "running",
                StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                FromPrivateWindow = _private,
            };
            App.CurrentApp.Store.RememberDownload(record);
            _downloads[record.Id] = args.DownloadOperation;
            // Completed maps to "complete" and Interrupted to "failed"; every other state stays
            // "running". The downloads panel is redrawn through the `_queue` dispatcher, and only
            // if it is the open panel.
            args.DownloadOperation.StateChanged += (operation, _) =>
            {
                string state = operation.State switch
                {
                    CoreWebView2DownloadState.Completed => "complete",
                    CoreWebView2DownloadState.Interrupted => "failed",
                    _ => "running"
                };
                App.CurrentApp.Store.UpdateDownload(record.Id, state);
                _queue.TryEnqueue(() =>
                {
                    if (_panel == PanelKind.Downloads) ShowDownloads();
                });
            };
            // In a private window the user is told where downloaded files end up; the text is
            // informational, not an error.
            if (_private) ShowMessage(L10n.Get("PrivateFilesStay"), error: false);
        }

        /// <summary>
        /// Matches either a MIME type starting with "video/" (any case) or a listed extension,
        /// including HLS playlists (.m3u8) and segments (.ts). For example, "Clip.MP4" lowercases
        /// to ".mp4" and matches.
        /// </summary>
        private static bool IsVideoDownload(CoreWebView2DownloadOperation operation)
        {
            if (operation.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
                return true;
            string extension = Path.GetExtension(operation.ResultFilePath).ToLowerInvariant();
            return extension is ".mp4" or ".m4v" or ".mov" or ".mkv" or ".avi"
                or ".webm" or ".m3u8" or ".ts";
        }

        /// <summary>
        /// Sets localised strings, icons and tooltips once. The caption set here is later replaced
        /// by WindowCaption in UpdateChrome. It ends with RefreshAi, which localises the AI panel.
        /// </summary>
        private void ApplyStaticText()
        {
            HomeSearch.PlaceholderText = L10n.Get("AddressPlaceholder");
            AutomationProperties.SetName(HomeSearch, HomeSearch.PlaceholderText);
            HomeSitesButton.Content = L10n.Get("HomeSites");
            JobChatStop.Content = L10n.Get("AiStop");
            ErrorTitle.Text = L10n.Get("ErrorPage");
            ErrorBody.Text = L10n.Get("ErrorPageBody");
            RetryButton.Content = L10n.Get("Retry");
            AddressBox.PlaceholderText = L10n.Get("AddressPlaceholder");
            OverlaySearch.PlaceholderText = L10n.Get("LibrarySearch");
            PrivateMarkText.Text = L10n.Get("PrivateBadge");
            NewTabButton.Content = new SymbolIcon(Symbol.Add);
            BackButton.Content = new SymbolIcon(Symbol.Back);
            ForwardButton.Content = new SymbolIcon(Symbol.Forward);
            ReloadButton.Content = new SymbolIcon(Symbol.Refresh);
            ReaderButton.Content = new SymbolIcon(Symbol.Document);
            AiButton.Content = new SymbolIcon(Symbol.Contact);
            MenuButton.Content = new SymbolIcon(Symbol.More);
            BookmarkButton.Content = new SymbolIcon(Symbol.OutlineStar);
            OverlayClose.Content = new SymbolIcon(Symbol.Cancel);
            SetTip(BackButton, "Back");
            SetTip(ForwardButton, "Forward");
            SetTip(ReloadButton, "Reload");
            SetTip(BookmarkButton, "AddBookmark");
            SetTip(TranslateButton, "TranslatePage");
            SetTip(ReaderButton, "ReaderMode");
            SetTip(AiButton, "AiActivityTitle");
            SetTip(MenuButton, "Menu");
            SetTip(NewTabButton, "NewTab");
            SetTip(OverlayClose, "Close");
            Title = L10n.Get("AppName");
            RefreshAi();
        }

        /// <summary>
        /// VirtualKeyModifiers.Menu is the Alt key, so Alt+Left and Alt+Right navigate history.
        /// Ctrl+Shift+N opens a private window, and Ctrl+Tab or Ctrl+Shift+Tab cycle tabs.
        /// </summary>
        private void RegisterShortcuts()
        {
            AddAccel(VirtualKey.T, VirtualKeyModifiers.Control, () => _ = CreateTabAsync(select: true));
            AddAccel(VirtualKey.W, VirtualKeyModifiers.Control, () =>
            {
                if (_active != null) CloseTab(_active);
            });
            AddAccel(VirtualKey.L, VirtualKeyModifiers.Control, FocusAddress);
            AddAccel(VirtualKey.R, VirtualKeyModifiers.Control, ReloadOrStop);
            AddAccel(VirtualKey.F5, VirtualKeyModifiers.None, ReloadOrStop);
            AddAccel(VirtualKey.Left, VirtualKeyModifiers.Menu, () => _active?.WebView.CoreWebView2?.GoBack());
            AddAccel(VirtualKey.Right, VirtualKeyModifiers.Menu, () => _active?.WebView.CoreWebView2?.GoForward());
            AddAccel(VirtualKey.N, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => App.CurrentApp.OpenWindow(true));
            AddAccel(VirtualKey.Tab, VirtualKeyModifiers.Control, () => CycleTab(1));
            AddAccel(VirtualKey.Tab, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => CycleTab(-1));
            // Ctrl+1 to Ctrl+8 select that position, and Ctrl+9 (captured 8) selects the last
            // visible tab. With 3 tabs, Ctrl+9 gives target 2, while Ctrl+5 gives 4, which is out
            // of range and ignored. The copy into `captured` matters because a for-loop variable
            // is shared across iterations; without it every lambda would see 9.
            for (int index = 0; index < 9; index++)
            {
                int captured = index;
                AddAccel(VirtualKey.Number1 + captured, VirtualKeyModifiers.Control, () =>
                {
                    var tabs = VisibleTabs();
                    int target = captured == 8 ? tabs.Count - 1 : captured;
                    if (target >= 0 && target < tabs.Count) SelectTab(tabs[target]);
                });
            }
        }

        private void AddAccel(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            // Handled is set before the `_alreadyRunning` check, so the key is swallowed even when
            // the action is suppressed.
            accelerator.Invoked += (_, args) =>
            {
                args.Handled = true;
                if (_alreadyRunning) return;
                action();
            };
            Root.KeyboardAccelerators.Add(accelerator);
        }

        /// <summary>
        /// Keeps `_tabs` order but only tabs whose strip item is visible, so positions match what
        /// the user sees.
        /// </summary>
        private List<BrowserTab> VisibleTabs() => _tabs
            .Where(tab => tab.Chrome.Visibility == Visibility.Visible).ToList();

        private void CycleTab(int delta)
        {
            if (_tabs.Count == 0 || _active == null) return;
            // Keep cycling and Ctrl+1–8/last on the exact strip the user can see.
            var visible = VisibleTabs();
            int current = visible.IndexOf(_active);
            if (current < 0) return;
            // Adding Count before the modulo keeps the result non-negative: at index 0 of 3 with
            // delta -1, (0 - 1 + 3) % 3 = 2, the last tab.
            int next = (current + delta + visible.Count) % visible.Count;
            SelectTab(visible[next]);
        }

        private void FocusAddress()
        {
            AddressBox.Focus(FocusState.Programmatic);
            AddressBox.SelectAll();
        }

        /// <summary>
        /// Does nothing until the active tab's CoreWebView2 exists.
        /// </summary>
        private void ReloadOrStop()
        {
            CoreWebView2? core = _active?.WebView.CoreWebView2;
            if (core == null) return;
            if (_active!.IsLoading) core.Stop();
            else core.Reload();
        }

        private void OnNewTabClick(object sender, RoutedEventArgs e) => _ = CreateTabAsync(select: true);
        private void OnBack(object sender, RoutedEventArgs e) => _active?.WebView.CoreWebView2?.GoBack();
        private void OnForward(object sender, RoutedEventArgs e) => _active?.WebView.CoreWebView2?.GoForward();
        private void OnReload(object sender, RoutedEventArgs e) => ReloadOrStop();
        private void OnRetry(object sender, RoutedEventArgs e) => _active?.WebView.CoreWebView2?.Reload();

        /// <summary>
        /// Only Enter is handled; other keys reach the TextBox normally.
        /// </summary>
        private void OnAddressKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter) return;
            e.Handled = true;
            NavigateFromAddress(((TextBox)sender).Text);
        }

        /// <summary>
        /// ToggleBookmark returns true when it added the bookmark, so a message appears only on
        /// add. UpdateChrome then refreshes the star, tooltip and bookmark bar.
        /// </summary>
        private void OnToggleBookmark(object sender, RoutedEventArgs e)
        {
            BrowserTab? tab = _active;
            if (tab == null || !IsWeb(tab.Url)) return;
            bool added = App.CurrentApp.Store.ToggleBookmark(
                tab.Url, DisplayTitle(tab), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (added) ShowMessage(L10n.Get("BookmarkSaved"));
            UpdateChrome();
        }

        private void OnReader(object sender, RoutedEventArgs e) => _ = ShowReaderAsync();

        /// <summary>
        /// Inside the AI space, it returns to the last user tab if that tab is still open, else to
        /// the last unowned tab. Outside, it goes to the last owned tab. If there is no
        /// destination, being outside with the panel closed opens the AI panel, and being inside
        /// creates a new tab. Being outside with the panel already open does nothing.
        /// </summary>
        private void OnToggleSpace(object sender, RoutedEventArgs e)
        {
            if (_private) return;
            HideOverlay();
            BrowserTab? destination = _aiSpace
                ? _lastUserTab is { } user && _tabs.Contains(user) ? user : _tabs.LastOrDefault(tab => tab.Owner == null)
                : _tabs.LastOrDefault(tab => tab.Owner != null);
            if (destination != null) SelectTab(destination);
            else if (!_aiSpace && !_aiOpen) OnToggleAi(this, e);
            else if (_aiSpace) _ = CreateTabAsync(select: true);
        }

        private void OnToggleAi(object sender, RoutedEventArgs e)
        {
            if (_private) return;
            SetAiPanel(!_aiOpen);
        }

        /// <summary>
        /// Collapsing the column to width 0 together with the layer hides the panel fully;
        /// RefreshAi then updates its buttons and text.
        /// </summary>
        private void SetAiPanel(bool open)
        {
            _aiOpen = open;
            AiColumn.Width = new GridLength(_aiOpen ? 360 : 0);
            AiLayer.Visibility = _aiOpen ? Visibility.Visible : Visibility.Collapsed;
            RefreshAi();
        }

        /// <summary>
        /// The flyout is rebuilt on every click, so items reflect current state. The AI item only
        /// opens the panel and never closes it. Private windows get no AI or studio items.
        /// </summary>
        private void OnMenu(object sender, RoutedEventArgs e)
        {
            var menu = new MenuFlyout();
            AddItem(menu, "NewTab", () => _ = CreateTabAsync(select: true));
            AddItem(menu, "NewPrivateWindow", () => App.CurrentApp.OpenWindow(true));
            AddItem(menu, "Bookmarks", ShowBookmarks);
            AddItem(menu, "History", () => ShowHistory());
            AddItem(menu, "Downloads", ShowDownloads);
            AddItem(menu, "ReaderMode", () => _ = ShowReaderAsync());
            if (!_private)
            {
                AddItem(menu, "AiActivityTitle", () =>
                {
                    if (!_aiOpen) OnToggleAi(this, new RoutedEventArgs());
                });
            }
            string? site = PageSite(_active?.Url);
            // The per-site item appears only when ad blocking is on globally and the active page
            // has a site. A "✓ " prefix shows the current state. A click flips it and saves the
            // store immediately.
            if (site != null && App.CurrentApp.Store.Settings.BlockAds)
            {
                bool blocking = App.CurrentApp.Store.Settings.BlockingEnabledFor(site);
                var item = new MenuFlyoutItem
                {
                    Text = (blocking ? "✓ " : "") + L10n.Get("BlockThisSite")
                };
                item.Click += (_, _) =>
                {
                    App.CurrentApp.Store.Settings.SetSiteBlocking(site, !blocking);
                    App.CurrentApp.Store.Save();
                    ShowMessage(L10n.Get(blocking ? "SiteBlockingOff" : "SiteBlockingOn"));
                };
                menu.Items.Add(item);
            }
            if (!_private)
            {
                // One item per studio kind, opened with no initial argument.
                foreach (string studio in StudioStore.Kinds)
                    AddItem(menu, StudioTitle(studio), () => ShowStudio(studio, null));
            }
            AddItem(menu, "Settings", ShowSettings);
            menu.ShowAt(MenuButton);
        }

        private static void AddItem(MenuFlyout flyout, string key, Action action)
        {
            var item = new MenuFlyoutItem { Text = L10n.Get(key) };
            item.Click += (_, _) => action();
            flyout.Items.Add(item);
        }

        /// <summary>
        /// Non-http(s) shortcut URLs are ignored.
        /// </summary>
        private void OnHomeBookmark(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is HomeShortcut { Url: var url } && IsWeb(url))
                NavigateActive(url);
        }

        /// <summary>
        /// Escape is consumed only when it closes a visible overlay; otherwise it keeps routing.
        /// </summary>
        private void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Escape && OverlayLayer.Visibility == Visibility.Visible)
            {
                HideOverlay();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels the window's tokens and completes `_ready` with false, so anything awaiting
        /// readiness is released. It then closes every web view, iterating over a copy and ignoring
        /// close errors so one failing view doesn't stop the rest.
        /// </summary>
        private void OnWindowClosed(object sender, WindowEventArgs args)
        {
            _closed.Cancel();
            _ready.TrySetResult(false);
            _work.Cancel();
            _draftWork?.Cancel();
            foreach (var tab in _tabs.ToArray())
            {
                try
                {
                    tab.WebView.Close();
                }
                catch (Exception)
                {
                }
            }
            if (_privateFolder != null)
            {
                string folder = _privateFolder;
                _ = Task.Run(async () =>
                {
                    // Deletion runs off the UI thread and is retried up to 10 times, 400 ms apart
                    // (at most 3.6 s of waiting). The filter lets the tenth failure escape, which
                    // only faults the discarded task.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        try
                        {
                            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                            break;
                        }
                        catch when (attempt < 9)
                        {
                            await Task.Delay(400);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Defaults to informational severity; each call replaces any message already showing.
        /// </summary>
        private void ShowMessage(string text, bool error = false)
        {
            MessageBar.Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Informational;
            MessageBar.Message = text;
            MessageBar.IsOpen = true;
        }

        /// <summary>
        /// The Stop button shows when any AI work is active: the space itself, an operation, a
        /// draft, a job chat or the app-wide chat task. Everything AI-related is hidden in private
        /// windows.
        /// </summary>
        private void RefreshAi()
        {
            AiTitle.Text = L10n.Get("AiActivityTitle");
            AiSpaceButton.Content = L10n.Get(_aiSpace ? "UserTabs" : "AiSpace");
            AiSpaceButton.Visibility = _private ? Visibility.Collapsed : Visibility.Visible;
            AiButton.Visibility = _private ? Visibility.Collapsed : Visibility.Visible;
            StopAiButton.Content = L10n.Get("AiStop");
            StopAiButton.Visibility = !_private && (_aiSpace || _aiOperating || _draftWork != null
                || _jobChat != null || App.CurrentApp.WeChatTaskRunning) ? Visibility.Visible : Visibility.Collapsed;
            AiSpaceButton.IsEnabled = !_alreadyRunning;
            var clients = App.CurrentApp.ConnectedClients;
            AiClientStatus.Text = L10n.Format(
                "AiConnectedClients", clients.Count);
            AiActivity.Text = _recentActions.Count == 0 ? L10n.Get("AiNoActions") : string.Join("\n", _recentActions);
            UpdateButton.Content = L10n.Get("UpdateAvailable");
            LoopbackMcpHost mcp = App.CurrentApp.Mcp;
            // The port is formatted with the invariant culture, so the address reads the same
            // under every locale.
            AiStatus.Text = mcp.IsListening
                ? L10n.Format("AiMcpOn", AiWorkspace.BindAddress + ":" + mcp.Port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : L10n.Get("AiMcpOff");
        }

        /// <summary>
        /// For a tab titled "News" in a private window this returns "News — " + the PrivateBadge
        /// text + " — " + the AppName text.
        /// </summary>
        private string WindowCaption()
        {
            string app = L10n.Get("AppName");
            string title = DisplayTitle(_active);
            return _private ? title + " — " + L10n.Get("PrivateBadge") + " — " + app : title + " — " + app;
        }

        /// <summary>
        /// A missing tab or a blank or whitespace title falls back to the localised "Untitled".
        /// </summary>
        private static string DisplayTitle(BrowserTab? tab)
        {
            return !(tab == null || string.IsNullOrWhiteSpace(tab.Title))
                ? tab.Title
                : L10n.Get("Untitled");
        }

        // History and bookmarks are site/page URLs. Never persist data: URLs,
        // which can contain a complete generated HTML bundle.
        private static bool IsWeb(string? url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Unlike IsWeb this also admits about: URLs, while blank, relative, file, data and
        /// javascript URLs are refused.
        /// </summary>
        private static bool IsAllowedNavigation(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
            return uri.Scheme is "http" or "https" or "about";
        }
    }
}
