/*
 * Handles per-tab browsing in the main window: wiring each tab's WebView2 events, selecting,
 * closing and navigating tabs, and offering page translation, plus a developer site check, an
 * installer download and personal WeChat settings buttons. NavigationStarting resets a tab's
 * translation state and gives it a new RefBase. Async work (DevTools calls, language detection,
 * translation) captures RefBase first and drops its result if the value has changed, meaning the
 * tab moved to another document. A successful web navigation starts DetectLanguage, which fills in
 * the tab's language and display names. RefreshTranslation then shows the button and either
 * auto-translates, stays silent or opens the bubble. State shared across these methods includes
 * _tabs, _active, _panel and the _closed token passed to network calls.
 */
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Formats.Tar;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Hop.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Foundation;
using Windows.System.UserProfile;
using WinRT.Interop;

namespace Hop;

public sealed partial class MainWindow : Window
{
    void AddDeveloperSiteCheck(StackPanel editor, StudioRecord project)
    {
        // Projects without a URL get no check button at all.
        if (string.IsNullOrWhiteSpace(project.Url)) return;
        // The result text starts from the stored SiteCheck when there is one, otherwise it is
        // empty.
        var result = Body(project.SiteCheck is null ? "" : DescribeCheck(project.SiteCheck));
        // The click lambda captures checking, so clicks during a running check are ignored;
        // finally resets it so a failed check does not lock the button.
        var checking = false;
        editor.Children.Add(ActionButton("DeveloperCheckSite", async () =>
        {
            if (checking) return;
            checking = true;
            // Any exception, including cancellation of _closed, shows the unavailable text instead
            // of propagating out of the handler.
            try { result.Text = DescribeCheck(await App.CurrentApp.CheckProjectSite(project, _closed.Token)); }
            catch (Exception) { result.Text = L10n.Get("DeveloperCheckUnavailable"); }
            finally { checking = false; }
        }));
        editor.Children.Add(result);
    }

    /// <summary>
    /// When SmokeLanguage is set, it replaces the user's language list with that single tag.
    /// </summary>
    static IReadOnlyList<string> PreferredLanguages =>
        App.SmokeLanguage is { } smoke ? new[] { smoke } : GlobalizationPreferences.Languages;

    /// <summary>
    /// For example "zh-Hant-TW" gives "zh" and "EN" gives "en".
    /// </summary>
    static string BaseLanguage(string tag) => tag.Split('-')[0].ToLowerInvariant();

    /// <summary>
    /// Empty tags and "und" are never foreign. With preferences ["en-US"], "en-GB" is not foreign
    /// but "fr" is.
    /// </summary>
    static bool IsForeign(string tag) => tag.Length > 0 && BaseLanguage(tag) != "und" &&
        !PreferredLanguages.Any(p => BaseLanguage(p) == BaseLanguage(tag));

    /// <summary>
    /// Runs TranslationScript through DevTools in an isolated world in the top frame, passing the
    /// action, the source language (tab.Language by default) and the first preferred language as
    /// the target; returns the script's value or null.
    /// </summary>
    static async Task<JsonNode?> TranslationCall(BrowserTab tab, string action, string? source = null)
    {
        var core = tab.WebView.CoreWebView2;
        var doc = tab.RefBase;
        var tree = await DevTools(core, "Page.getFrameTree", new { });
        var frame = tree["frameTree"]!["frame"]!["id"]!.ToString();
        var world = await DevTools(core, "Page.createIsolatedWorld", new { frameId = frame, worldName = "Hop.Translation" });
        // If a navigation happened during the DevTools calls, RefBase has changed, so null is
        // returned before any script runs in the new document.
        if (doc != tab.RefBase) return null;
        // Only the "manual" action is marked as a user gesture; "auto", "sample", "names" and
        // "original" are not.
        var response = await DevTools(core, "Runtime.callFunctionOn", new
        {
            executionContextId = (int)world!["executionContextId"]!,
            functionDeclaration = TranslationScript.Value, awaitPromise = true, returnByValue = true,
            userGesture = action == "manual",
            arguments = new[]
            {
                new { value = action }, new { value = source ?? tab.Language }, new { value = PreferredLanguages.First() }
            }
        });
        return response["result"]?["value"];
    }

    async Task DetectLanguage(BrowserTab tab)
    {
        var doc = tab.RefBase;
        try
        {
            var sample = await TranslationCall(tab, "sample");
            var text = (string?)sample?["text"] ?? "";
            var declared = ((string?)sample?["declared"] ?? "").Trim();
            // Detection runs off the UI thread only when the sample has at least 60 characters or
            // the page declares no language. For example, a 30-character sample with a declared
            // "fr" skips detection, and language becomes "fr".
            var detected = text.Length >= 60 || declared.Length == 0
                ? await Task.Run(() => LanguageRecognition.Detect(text))
                : null;
            var language = string.IsNullOrEmpty(detected) ? declared : detected;
            // Stops when the chosen language is not foreign, or when the page declares a
            // non-foreign language even though detection disagreed.
            if (!IsForeign(language) || (declared.Length > 0 && !IsForeign(declared))) return;
            // GetCultureInfo throws for tags it does not know; the catch below absorbs that along
            // with DevTools failures.
            var source = CultureInfo.GetCultureInfo(language).Name;
            // Checked again after each await because the tab may have navigated or been closed in
            // the meantime.
            if (doc != tab.RefBase || !_tabs.Contains(tab)) return;
            var names = await TranslationCall(tab, "names", source);
            if (doc != tab.RefBase || !_tabs.Contains(tab)) return;
            // Display names fall back to the culture name and the first preferred tag when the
            // script returns none.
            tab.SourceName = (string?)names?["source"] ?? source;
            tab.TargetName = (string?)names?["target"] ?? PreferredLanguages.First();
            // The base tag is stored, and it is the value the NeverTranslate and AlwaysTranslate
            // lists are matched against.
            tab.Language = BaseLanguage(source);
            if (tab == _active) RefreshTranslation(tab);
        }
        catch (Exception) { /* ordinary pages remain unchanged when translation prerequisites fail */ }
    }

    void RefreshTranslation(BrowserTab? tab)
    {
        // The button appears only for a foreign language on a page that has finished loading, with
        // no overlay panel open.
        var available = tab is not null && IsForeign(tab.Language) && !tab.IsLoading && _panel == PanelKind.None;
        TranslateButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available) { HideTranslation(); return; }
        // The offer is made once per document; NavigationStarting clears TranslationOffered.
        if (tab.TranslationOffered) return;
        tab.TranslationOffered = true;
        var settings = App.CurrentApp.Store.Settings;
        // Relies on tab.Url having been set by NavigationCompleted, which happens before detection
        // can mark the language as foreign.
        if (settings.NeverTranslate.Contains(tab.Language) ||
            settings.NeverTranslateSites.Contains(new Uri(tab.Url!).IdnHost)) return;
        // An always-translate language translates immediately with the "auto" action and skips the
        // bubble.
        if (settings.AlwaysTranslate.Contains(tab.Language)) _ = Translate(tab, "auto");
        else ShowTranslation(tab);
    }

    void HideTranslation() => TranslationBubble.Visibility = Visibility.Collapsed;

    void OnTranslate(object sender, RoutedEventArgs e)
    {
        if (_active is null) return;
        if (TranslationBubble.Visibility == Visibility.Visible) HideTranslation();
        else ShowTranslation(_active);
    }

    void ShowTranslation(BrowserTab tab)
    {
        // The bubble is rebuilt on every show, so the first item matches the current Translated
        // state.
        TranslationOptions.Children.Clear();
        var language = tab.SourceName; var target = tab.TargetName;
        TranslationOptions.Children.Add(new TextBlock { Text = language + " → " + target, FontWeight = FontWeights.SemiBold });
        var store = App.CurrentApp.Store;
        // On a translated page the first item sends "original", which restores the page and clears
        // Translated.
        Item(L10n.Get(tab.Translated ? "ShowOriginal" : "TranslatePage"), () =>
            _ = Translate(tab, tab.Translated ? "original" : "manual"));
        Item(L10n.Format("AlwaysTranslate", language), () =>
        { store.AddAlwaysTranslate(tab.Language); _ = Translate(tab, "auto"); });
        Item(L10n.Format("NeverTranslate", language), () =>
        { store.AddNeverTranslate(tab.Language); HideTranslation(); });
        // IdnHost gives the ASCII form of the host, which is the key for the per-site never list.
        var host = new Uri(tab.Url!).IdnHost;
        Item(L10n.Format("NeverTranslate", host), () =>
        { store.AddNeverTranslateSite(host); HideTranslation(); });
        Item(L10n.Get("Close"), HideTranslation);
        TranslationBubble.Visibility = Visibility.Visible;

        void Item(string text, Action action)
        {
            var button = new Button { Content = text };
            button.Click += (_, _) => action();
            TranslationOptions.Children.Add(button);
        }
    }

    async Task Translate(BrowserTab tab, string action)
    {
        // The Translating flag stops overlapping calls on the same tab.
        if (tab.Translating || !IsForeign(tab.Language)) return;
        var doc = tab.RefBase;
        tab.Translating = true;
        try
        {
            // The script returns a boolean; null or false counts as failure and goes to the catch.
            var ok = (bool?)await TranslationCall(tab, action);
            if (ok != true) throw new InvalidOperationException();
            // Translated changes only if the document is still the same one.
            if (tab.RefBase == doc) tab.Translated = action != "original";
        }
        catch (Exception)
        {
            // The error is shown only while the tab is active and still on the same document.
            if (_active == tab && tab.RefBase == doc) ShowMessage(L10n.Get("TranslationUnavailable"), false);
        }
        finally { if (tab.RefBase == doc) tab.Translating = false; }
    }

    static HttpRequestMessage Request(Uri uri)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // Adds the product token "Hop" as the User-Agent of every request built here.
        request.Headers.UserAgent.ParseAdd("Hop");
        return request;
    }

    /// <summary>
    /// async void event handler, so every failure must be caught inside it.
    /// </summary>
    async void OnUpdate(object sender, RoutedEventArgs e)
    {
        var release = _release;
        // The disabled button also guards against a second download starting while one is running.
        if (release is null || !UpdateButton.IsEnabled) return;
        UpdateButton.IsEnabled = false;
        // A new temp directory per attempt, together with FileMode.CreateNew, means an old file is
        // never reused.
        var directory = Directory.CreateTempSubdirectory("Hop-update-");
        var path = Path.Combine(directory.FullName, release.Name);
        try
        {
            using var request = Request(release.Url);
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory.
            using var response = await Updates.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, _closed.Token);
            response.EnsureSuccessStatusCode();
            // The write handle is closed at the end of this statement, before the file is hashed
            // and launched.
            await using (var file = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await response.Content.CopyToAsync(file, _closed.Token);
            // The expected digest has the form "sha256:" plus hex. The comparison ignores case
            // because ToHexString produces uppercase.
            if (release.Digest is { } expected)
            {
                await using var file = File.OpenRead(path);
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, _closed.Token));
                if (!expected.Equals("sha256:" + actual, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException();
            }
            // Launches the downloaded file through the shell.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Removes a partial or mismatched download.
            File.Delete(path);
            // No message is shown when the failure comes from cancelling _closed.
            if (!_closed.IsCancellationRequested) ShowMessage(L10n.Get("DownloadFailed"), true);
        }
        finally { UpdateButton.IsEnabled = true; }
    }

    /// <summary>
    /// After each action, the WeCom settings are redrawn only if the Settings panel is still open.
    /// </summary>
    void AddPersonalWeChatSettings(App app)
    {
        OverlayBody.Children.Add(Heading("WeChatPersonal"));
        OverlayBody.Children.Add(Body(L10n.Get(app.WeChatStatus)));
        OverlayBody.Children.Add(ActionButton("WeChatConnect", async () =>
        {
            await ShowWeChatPairingAsync(app);
            if (_panel == PanelKind.Settings) ShowWeComSettings();
        }));
        OverlayBody.Children.Add(ActionButton("WeChatDisconnect", async () =>
        {
            await app.DisconnectWeChat(_closed.Token);
            if (_panel == PanelKind.Settings) ShowWeComSettings();
        }));
    }
    readonly List<string> _recentActions = [];

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting _ready from running inline inside
    /// SetResult.
    /// </summary>
    readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Initial count 1 lets one holder in at a time.
    /// </summary>
    readonly SemaphoreSlim _aiLock = new(1);
    /// <summary>
    /// Token passed to the site check, downloads and WeChat disconnect in this file.
    /// </summary>
    readonly CancellationTokenSource _closed = new();
    CancellationTokenSource _work = new();
    readonly SemaphoreSlim _aiDialogs = new(1);
    readonly JobPacing _jobPacing = new();

    string _overlayQuery="";

    readonly List<BrowserTab> _tabs = [];
    readonly Dictionary<string, CoreWebView2DownloadOperation> _downloads = [];

    /// <summary>
    /// URL of the most recent navigation that was allowed to start.
    /// </summary>
    string _pendingUrl = "";

    public MainWindow(bool privateBrowsing, bool alreadyRunning = false)
    {
        _private = privateBrowsing;
        _alreadyRunning = alreadyRunning;
        InitializeComponent();
        _queue = DispatcherQueue.GetForCurrentThread();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Hop.ico"));
        Root.ActualThemeChanged += (_, _) => UpdateCaptionTheme();
        Closed += OnWindowClosed;
        // Startup work waits until Root has loaded.
        Root.Loaded += (_, _) => _ = ShowStartupAsync();
        AppWindow.Resize(new SizeInt32(1120, 760));
    }

    void UpdateCaptionTheme()
    {
        var value = Root.ActualTheme == ElementTheme.Dark ? 1 : 0;
        // Writes 1 for the dark theme and 0 otherwise; the HRESULT is discarded.
        _ = DwmSetWindowAttribute(WindowNative.GetWindowHandle(this), 20, ref value, sizeof(int));
    }

    void Wire(BrowserTab tab)
    {
        var core = tab.WebView.CoreWebView2;
        var settings = core.Settings;
        // Private windows do not save passwords or autofill data.
        settings.IsPasswordAutosaveEnabled = !_private;
        settings.IsGeneralAutofillEnabled = !_private;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreDefaultContextMenusEnabled = true;
        settings.IsWebMessageEnabled = false;
        if (tab.Owner is not null)
        {
            WireNativeEvents(tab);
        }
        try
        {
            // Tabs owned by JobOwner filter requests from every source kind; other tabs use the
            // default filter. If the runtime rejects the "*" filter, only http and https requests
            // are filtered.
            if (tab.Owner == JobOwner)
                core.AddWebResourceRequestedFilter("*",
                    CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            else
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        }
        catch (Exception e) when (e is ArgumentException or COMException)
        {
            core.AddWebResourceRequestedFilter("https://*", CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter("http://*", CoreWebView2WebResourceContext.All);
        }
        core.WebResourceRequested += (_, args) =>
        {
            // Web requests from a job tab outside its schedule are blocked; every other request
            // goes through ShouldBlock.
            if (tab.Owner == JobOwner && IsWeb(args.Request.Uri) &&
                !_jobPacing.CanAccess(App.CurrentApp.Store.Settings.JobSchedule, DateTimeOffset.UtcNow))
                BlockRequest(core, args);
            else if (ShouldBlock(args)) BlockRequest(core, args);
        };
        core.NavigationStarting += (_, args) =>
        {
            // Disallowed URIs and job-tab navigations outside the schedule are cancelled before
            // any tab state is reset.
            if (!IsAllowedNavigation(args.Uri) ||
                (tab.Owner == JobOwner && IsWeb(args.Uri) &&
                 !_jobPacing.CanAccess(App.CurrentApp.Store.Settings.JobSchedule, DateTimeOffset.UtcNow)))
                args.Cancel = true;
            else
            {
                if (_active == tab) HideTranslation();
                tab.Language = "";
                tab.Translating = tab.TranslationOffered = tab.Translated = false;
                tab.PermissionKind = null; tab.NextDialog = null; tab.ContextId = null;
                // Each new document gets a RefBase of its sequence number times one million, for
                // example 3 gives 3,000,000. Pending async work compares against this value.
                tab.RefBase = Interlocked.Increment(ref _documentSequence) * 1_000_000;
                tab.IsLoading = true; tab.Failed = false; _pendingUrl = args.Uri;
                if (tab == _active) { UpdateChrome(); AddressBox.Text = IsWeb(args.Uri) ? args.Uri : ""; }
            }
        };
        core.NavigationCompleted += (sender, args) =>
        {
            tab.IsLoading = false; tab.Url = core.Source;
            // A cancelled navigation is not reported as a failure.
            tab.Failed = !args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled;
            RememberVisit(tab, core.DocumentTitle);
            // Language detection runs only for pages that loaded successfully over the web.
            if (args.IsSuccess && IsWeb(tab.Url)) _ = DetectLanguage(tab);
            if (tab == _active) UpdateChrome();
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            tab.Title = core.DocumentTitle ?? "";
            tab.TitleBlock.Text = TabLabel(tab);
            // Private windows do not record titles in the store.
            if (!_private && IsWeb(core.Source)) App.CurrentApp.Store.UpdateLatestTitle(core.Source, tab.Title);
            if (tab == _active) Title = WindowCaption();
        };
        core.HistoryChanged += (_, _) => { if (tab == _active) UpdateNavButtons(); };
        core.NewWindowRequested += async (_, args) =>
        {
            // Handled is set before the first await so WebView2 does not open its own window; the
            // deferral holds the event until the new tab exists. Job tabs and disallowed URIs end
            // up opening nothing.
            args.Handled = true;
            var deferral = args.GetDeferral();
            try
            {
                if (tab.Owner == JobOwner || !IsAllowedNavigation(args.Uri)) return;
                // The new tab inherits the owner of the tab that opened it.
                var child = await CreateTabAsync(owner: tab.Owner, ownerName: tab.OwnerName);
                if (child is not null) args.NewWindow = child.WebView.CoreWebView2;
            }
            catch (Exception) { ShowMessage(L10n.Get("WebView2Missing"), true); }
            finally { deferral.Complete(); }
        };
        core.DownloadStarting += (_, args) => OnDownloadStarting(tab, args);
    }

    void SelectTab(BrowserTab tab)
    {
        // Remembers the last user tab when switching into an owned tab.
        if (tab.Owner is not null && _active is { Owner: null }) _lastUserTab = _active;
        _aiSpace = tab.Owner is not null;
        // The home search and the translation bubble are cleared only when the active tab actually
        // changes.
        if (_active != tab) { HomeSearch.Text = ""; HideTranslation(); }
        _active = tab;
        AddressBox.Text = IsWeb(tab.Url) ? tab.Url : "";
        foreach (var item in _tabs)
        {
            // Only tabs in the same space (owned or not) as the selected tab show their chrome.
            item.Chrome.Visibility = (item.Owner is not null) == _aiSpace ? Visibility.Visible : Visibility.Collapsed;
            // The close button is visible on the selected tab or on one that has keyboard focus.
            item.CloseButton.Opacity = item == tab || item.CloseButton.FocusState == FocusState.Keyboard ? 1 : 0;
            item.WebView.Visibility = item == tab && _panel == PanelKind.None ? Visibility.Visible : Visibility.Collapsed;
            item.Chrome.Background = item == tab ? ChromeBrush() : new SolidColorBrush(Colors.Transparent);
        }
        if (_panel != PanelKind.None) HideOverlay(); else UpdateChrome();
        RefreshAi();
        if (!IsWeb(tab.Url)) HomeSearch.Focus(FocusState.Programmatic);
    }

    void CloseTab(BrowserTab tab, bool allowEmpty = false)
    {
        if (!_tabs.Contains(tab)) return;
        var index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        TabStrip.Children.Remove(tab.Chrome);
        DocumentHost.Children.Remove(tab.WebView);
        // Errors while closing the WebView are ignored so the tab is still removed.
        try { tab.WebView.Close(); } catch (Exception) { }
        // Closing the last tab closes the window unless allowEmpty is set.
        if (_tabs.Count == 0)
        {
            _active = null;
            if (allowEmpty) return;
            Close();
        }
        else if (_active == tab) SelectTab(_tabs.Skip(index).Concat(_tabs.Take(index).Reverse()).
            FirstOrDefault(t => (t.Owner is not null) == _aiSpace) ?? _tabs[^1]);
    }

    void NavigateActive(string url)
    {
        var core = _active?.WebView.CoreWebView2;
        // A missing WebView or a disallowed URL shows the invalid-address message instead of
        // navigating.
        if (core is null || !IsAllowedNavigation(url)) { ShowMessage(L10n.Get("InvalidAddress"), true); return; }
        ErrorLayer.Visibility = Visibility.Collapsed; core.Navigate(url);
    }

    void NavigateFromAddress(string input)
    {
        switch (AddressParser.Parse(input))
        {
            case AddressInput.Open open:
                NavigateActive(open.Address.Url);
                break;
            case AddressInput.Search search:
                // The search engine comes from the stored setting together with the app's region.
                var engine = SearchEngines.Parse(App.CurrentApp.Store.Settings.SearchEngine, App.CurrentApp.Region);
                NavigateActive(engine.Search(search.Query));
                break;
            case AddressInput.Invalid:
                ShowMessage(L10n.Get("InvalidAddress"), true);
                break;
        }
    }

}
