/*
 * Runs named tool calls from AI clients against the browser's own state and returns each result as
 * a JSON string: settings, history, bookmarks, downloads, site blocking, panels, studio records,
 * job chats and notifications. Calls that change or remove data go through a local approval prompt
 * first. The same studio store that the tools read and write also backs the studio overlay built
 * further down. A smoke run drives the window through tabs, bookmarks, settings and the AI space,
 * saving PNG screenshots and pausing on marker files.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hop.Core;
using Windows.ApplicationModel.DataTransfer;

namespace Hop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns a JSON string for a tool it handles, "{}" when an action has nothing to report, and
    /// null when the tool name is not handled here. Refused approvals, bad arguments and unknown
    /// ids all surface as exceptions, not as JSON.
    /// </summary>
    private async Task<string?> RunApplicationTool(string ownerId, string ownerName, string tool, JsonObject args, CancellationToken token)
    {
        // A missing key yields null, so each tool picks its own fallback: empty text, an error, or
        // a null-forgiving pass-through.
        string? Str(string key) => (string?)args[key];
        // The person is asked in the client's name; a refusal ends the tool call.
        async Task Approve(string key)
        {
            // The prompt text is built from the localized "AiAction" template with the client
            // name, the app name and the localized action key.
            if (!await ConfirmAI(L10n.Format("AiAction", ownerName, L10n.Get("AppName"), L10n.Get(key)), token))
                throw new OperationCanceledException("User declined");
        }
        var app = App.CurrentApp;
        var settings = app.Store.Settings;
        switch (tool)
        {
            case "settings_list":
                // The settableKeys list describes what an AI may change. It leaves out the two
                // AI-control switches even though their values are reported here.
                // notificationConfigured is true when WeCom is connected or a WeCom secret is
                // stored.
                return ToJson(new
                {
                    settings.SearchEngine,
                    settings.BlockAds,
                    settings.ShowFrequentSites,
                    settings.AiControlEnabled,
                    settings.AskBeforeSensitiveActions,
                    applicationWindows = settings.JobSchedule.ApplicationWindows,
                    applicationWeekdays = settings.JobSchedule.ApplicationWeekdays,
                    messageIntervalSeconds = settings.JobSchedule.MessageIntervalSeconds,
                    bossDailyLimit = settings.JobSchedule.BossDailyLimit,
                    automaticMessageHandling = settings.JobSchedule.Enabled,
                    notificationConfigured = app.WeChatStatus == "WeComConnected" || app.Secrets.Has(App.WeComSecret),
                    engines = SearchEngines.All.Select(e => e.Id),
                    settableKeys = new[] { "search_engine", "block_ads", "show_frequent_sites", "application_windows", "application_weekdays", "job.messageIntervalSeconds", "job.bossDailyLimit", "job.automaticMessageHandling" }
                });
            case "settings_set":
                // These two keys can only be changed locally. The check runs before UpdateSetting,
                // so an AI can never turn off its own control or the confirmation prompts.
                if (Str("key") is "ai_control" or "ask_before_sensitive_actions")
                    throw new InvalidOperationException(L10n.Get("AiControlLocalOnly"));
                UpdateSetting(Str("key"), Str("value"));
                return ToJson(new { ok = true });
            case "list_history":
                // Only the first 100 history items are sent, with each URL passed through
                // PageAddress.
                return ToJson(new
                {
                    ok = true,
                    items = app.Store.History.Take(100).Select(item => new { title = item.Title, url = AiWorkspace.PageAddress(item.Url), visitedAt = item.VisitedAt })
                });
            case "clear_history":
                // Approval comes first, so a refusal throws before anything is cleared.
                await Approve("ClearHistory"); app.Store.ClearHistory(); return "{}";
            case "list_bookmarks":
                return ToJson(new
                {
                    ok = true,
                    items = app.Store.Bookmarks.Take(100).Select(item => new { title = item.Title, url = AiWorkspace.PageAddress(item.Url), addedAt = item.AddedAt })
                });
            case "remove_bookmark":
                // Approval is asked before the URL is matched, so the prompt can appear even for a
                // URL that then matches nothing.
                await Approve("RemoveBookmark");
                var address = Str("url");
                // Matching compares the PageAddress form that list_bookmarks reports, but the
                // removal below uses the stored Url of the match. Zero matches or several matches
                // both throw.
                var matches = app.Store.Bookmarks.Where(item => AiWorkspace.PageAddress(item.Url) == address).ToArray();
                if (matches.Length != 1) throw new ArgumentException("Expected one matching bookmark URL.");
                app.Store.RemoveBookmark(matches[0].Url); UpdateChrome(); return "{}";
            case "list_downloads":
                // Private-window downloads are filtered out before the 100-item cap, so the cap
                // counts only visible items.
                return ToJson(new { ok = true, items = app.Store.Downloads.Where(d => !d.FromPrivateWindow).Take(100) });
            case "site_blocking":
                // The value argument is optional. Without it, the call only reports the current
                // blocking state for the site.
                var blockedSite = PageSite(Str("url")) ?? throw new ArgumentException("Expected an HTTP(S) site.");
                var blockingValue = Str("value");
                if (blockingValue is not null)
                {
                    // bool.TryParse accepts "true" or "false" in any letter case. Any other text
                    // throws before anything is saved.
                    if (!bool.TryParse(blockingValue, out var blocked)) throw new ArgumentException("Expected true or false.");
                    settings.SetSiteBlocking(blockedSite, blocked); app.Store.Save();
                }
                return ToJson(new { site = blockedSite, blocked = settings.BlockingEnabledFor(blockedSite) });
            case "site_catalog":
                // A missing query becomes an empty search, and results are capped at TabLimit.
                return ToJson(new { items = SuggestedSites.Value.Search(Str("query") ?? "").Take(TabLimit) });
            case "browser_panel":
                var panel = Str("panel");
                switch (panel)
                {
                    case "bookmarks": ShowBookmarks(); break;
                    case "history": ShowHistory(); break;
                    case "downloads": ShowDownloads(); break;
                    case "sites": ShowSites(); break;
                    case "settings": ShowSettings(); break;
                    case "more_settings": ShowMoreSettings(); break;
                    // Any other non-null name opens a studio when StudioStore.Kinds contains it. A
                    // null panel falls through to the error.
                    case not null when StudioStore.Kinds.Contains(panel): ShowStudio(panel); break;
                    default: throw new ArgumentException("Unknown panel.");
                }
                return "{}";
            case "clear_browsing_data":
                await Approve("ClearData");
                await app.ClearBrowsingDataAsync(); return "{}";
            case "download_manage":
                var download = app.Store.Downloads.FirstOrDefault(d => d.Id == Str("id")) ?? throw new KeyNotFoundException("Unknown download.");
                // Cancel works only while an operation for the id is live in _downloads. A cancel
                // for a download with no live operation falls through to the final throw, as does
                // any unknown action.
                if (Str("action") == "cancel" && _downloads.TryGetValue(download.Id, out var operation)) operation.Cancel();
                else if (Str("action") == "forget" && download.State != "running")
                {
                    // Forgetting is refused for running downloads and asks for approval before
                    // removing the entry from the list.
                    await Approve("RemoveFromList"); app.Store.RemoveDownload(download.Id);
                }
                else throw new ArgumentException("Download action is unavailable.");
                return "{}";
            case "studio_list":
                return ToJson(new
                {
                    ok = true,
                    items = app.Studios.List(Str("studio")!).Take(TabLimit)
                });
            case "studio_save":
                return ToJson(new
                {
                    ok = true,
                    item = app.Studios.Save(
                        Str("studio")!, Str("id"), Str("title")!, Str("state")!, Str("url") ?? "",
                        Str("notes") ?? "", Str("due"))
                });
            case "commerce_save_product":
                // Prices sent by an AI are parsed in the invariant culture, so "12.50" means the
                // same on every machine. The editor boxes further down use the current culture
                // instead.
                var listing = CommerceListing.Parse(Str("sku"), Str("currency"), Str("price"), Str("cost"), Str("stock"),
                    System.Globalization.CultureInfo.InvariantCulture);
                return ToJson(new
                {
                    ok = true,
                    item = app.Studios.Save(
                        "commerce", Str("id"), Str("title")!, Str("state")!,
                        Str("url") ?? "", Str("notes") ?? "", listing: listing)
                });
            case "commerce_get_profit":
                // Totals cover every commerce record, not just the first page that studio_list
                // returns.
                return ToJson(new
                {
                    totals = StudioReports.Inventory(app.Studios.List("commerce"))
                });
            case "creator_record_metrics":
                // Metrics are stamped with the current UTC time, stored under the given id, and
                // echoed back as the result.
                var recordedMetrics = CreatorMetrics.Parse(
                    Str("views"), Str("likes"), Str("comments"), DateTimeOffset.UtcNow);
                app.Studios.RecordMetrics(Str("id"), recordedMetrics);
                return ToJson(recordedMetrics);
            case "creator_export_csv":
                return ToJson(new
                {
                    ok = true,
                    csv = StudioReports.CreatorCsv(app.Studios.List("creator").Take(100))
                });
            case "dev_check_site":
                // The id is looked up only among developer-studio records, so an id from another
                // studio is reported as unknown.
                var project = app.Studios.List("developer").FirstOrDefault(p => p.Id == Str("id")) ??
                    throw new KeyNotFoundException("Unknown project.");
                return ToJson(await app.CheckProjectSite(project, token));
            case "studio_delete":
                await Approve("Remove");
                return ToJson(new { ok = app.Studios.Delete(Str("studio")!, Str("id")!) });
            case "job_start_chat":
                // The job and link are validated before the busy check, so bad input is reported
                // even while another chat is running.
                var job = app.Studios.List("job").FirstOrDefault(p => p.Id == Str("id")) ??
                    throw new KeyNotFoundException("Unknown job.");
                var conversation = JobConversation.Parse(Str("conversation")) ??
                    throw new ArgumentException("Expected a BOSS or LinkedIn conversation link.");
                if (_jobChat != null) throw new InvalidOperationException("A chat is already running.");
                // The run goes on after the tool returns; RunJobChat reports its own end in the chat
                // panel.
                _ = RunJobChat(job, conversation, args["send_resume"]?.GetValue<bool>() == true, ownerId);
                return ToJson(new { ok = true, started = true, job = job.Title });
            case "job_stop_chat":
                // Only the client whose ownerId started the chat can stop it. Any other caller
                // gets stopped=false, with no error.
                if (_jobChat != null && _jobStarter == ownerId)
                {
                    _jobChat.Cancel();
                    return ToJson(new { stopped = true });
                }
                return ToJson(new { stopped = false });
            case "notify_user":
                // body is preferred over text. The limits of 700 characters and 120 for the title
                // are checked before availability or approval.
                var notification = Str("body") ?? Str("text");
                var title = Str("title");
                if (string.IsNullOrWhiteSpace(notification) ||
                    notification.Length > 700 ||
                    title?.Length > 120)
                    throw new ArgumentException("Expected a short notification.");
                // When notifications cannot be sent, the call returns without showing any prompt.
                if (!app.CanNotify) return ToJson(new { status = "unavailable" });
                await Approve("WeComConnection");
                // The channel is read before sending, and it decides which of the two "sent"
                // statuses is reported.
                var personal = app.WeChatStatus == "WeComConnected";
                try
                {
                    // A non-blank title goes on its own first line above the body.
                    await app.SendNotification(
                        string.IsNullOrWhiteSpace(title) ? notification : $"{title}\n{notification}",
                        token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    return ToJson(new { status = "failed" });
                }
                return ToJson(new { status = personal ? "sent_wechat" : "sent_wecom" });
            default:
                return null;
        }
    }

    /// <summary>
    /// Any check that does not hold throws InvalidDataException, which ends the run. The
    /// four-minute deadline bounds every wait and navigation. When it expires, Task.Delay throws
    /// instead of looping forever.
    /// </summary>
    private async Task RunSmokeAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(4));
        // The UI culture is set along with Root.Language, so L10n text and number formats in the
        // screenshots match the chosen language.
        Root.Language = App.SmokeLanguage ?? "en";
        System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(Root.Language);
        Root.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light;
        ApplyStaticText();
        // The already-open tab is reused, and two more are created: one for a second site and one
        // left on the home page.
        var first = _active;
        var second = await CreateTabAsync();
        var home = await CreateTabAsync();
        async Task Capture(string name)
        {
            // Renders Root to Bgra8 premultiplied pixels and writes them at 96 DPI as
            // "<name>.fresh.png", replacing any earlier file with that name.
            var shot = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
            await shot.RenderAsync(Root);
            var pixels = await shot.GetPixelsAsync();
            var directory = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(folder));
            var file = await directory.CreateFileAsync($"{name}.fresh.png", Windows.Storage.CreationCollisionOption.ReplaceExisting);
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)shot.PixelWidth, (uint)shot.PixelHeight, 96, 96, pixels.ToArray()); await encoder.FlushAsync();
        }
        async Task WaitForMarker(string name)
        {
            // Polls every 100 ms for a file written into the folder from outside this method.
            while (!File.Exists(Path.Combine(folder, name)))
                await Task.Delay(100, deadline.Token);
        }
        await Capture("new-tab");
        // A fresh home page must show exactly the 4 default shortcuts and a logo at least 60
        // pixels wide.
        if (HomeLayer.Visibility != Microsoft.UI.Xaml.Visibility.Visible || HomeBookmarks.Items.Count != 4 || HomeLogo.ActualWidth < 60) throw new InvalidDataException("Missing default home shortcuts or logo");
        SelectTab(first);
        var browser = first.WebView.CoreWebView2;
        HomeSearch.Text = "https://example.com/";
        // The address goes through HomeSearch.Text, so navigation is driven the same way typed
        // input is.
        await NavigateAndWait(browser, () => NavigateActive(HomeSearch.Text), deadline.Token);
        if (!browser.DocumentTitle.Contains("Example Domain", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected example.com document");
        await Capture("example");
        SelectTab(second);
        // Switching tabs empties HomeSearch, so the second tab opens a second site: the star below
        // pins it and leaves example.com a frequent site.
        await NavigateAndWait(second.WebView.CoreWebView2, () => NavigateActive("https://example.org/"), deadline.Token);
        OnToggleBookmark(this, new());
        MessageBar.IsOpen = false;
        if (BookmarkScroll.Visibility != Microsoft.UI.Xaml.Visibility.Visible || BookmarkBar.Children.Count != 1) throw new InvalidDataException("Bookmark bar did not follow star");
        // Only the zh-Hans run waits for the translation bubble on this page, then captures and
        // hides it.
        if (Root.Language == "zh-Hans")
        {
            while (TranslationBubble.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                await Task.Delay(100, deadline.Token);
            await Capture("translation");
            HideTranslation();
        }
        await Capture("bookmark-bar");
        SelectTab(home);
        // The home tab must now show two shortcuts, the bookmark and example.com, instead of the four
        // defaults seen at start.
        if (HomeBookmarks.Items.Count != 2) throw new InvalidDataException("Local shortcuts missing");
        await Capture("main");
        ShowSettings();
        if (!OverlayBody.Children.OfType<Microsoft.UI.Xaml.Controls.ToggleSwitch>().Any(t => Equals(t.Header, L10n.Get("AiControl"))) ||
            !OverlayBody.Children.OfType<Microsoft.UI.Xaml.Controls.Button>().Any(b => Equals(b.Content, L10n.Get("MoreSettings"))))
            throw new InvalidDataException("AI control or advanced settings is missing");
        await Capture("settings");
        ShowMoreSettings();
        if (OverlayBody.Children.OfType<Microsoft.UI.Xaml.Controls.Border>().Count() != 4 ||
            !OverlayBody.Children.OfType<Microsoft.UI.Xaml.Controls.ToggleSwitch>().Any(t => Equals(t.Header, L10n.Get("AiSensitive")) && !t.IsOn))
            throw new InvalidDataException("Advanced settings groups or default sensitive action setting is missing");
        HideOverlay();
        OnToggleAi(this, new());
        // With no AI client connected, toggling the AI space must leave the home tab active.
        if (AiLayer.Visibility != Microsoft.UI.Xaml.Visibility.Visible || _active != home || App.CurrentApp.ConnectedClients.Count != 0)
            throw new InvalidDataException("Empty AI space hid the current tab");
        await Capture("ai-idle");
        OnToggleAi(this, new());
        if (Root.Language == "zh-Hans")
        {
            Root.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
            await Capture("dark");
            Root.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Light;
        }
        // Writes the MCP port into mcp.port, then pauses until a file named mcp.passed appears in
        // the same folder.
        File.WriteAllText(Path.Combine(folder, "mcp.port"), App.CurrentApp.Mcp.Port.ToString());
        await WaitForMarker("mcp.passed");
        OnToggleAi(this, new());
        // After that wait, a client named "Hop CI" must be connected and have used read_page, and
        // every visible tab must belong to it.
        if (!_aiSpace || AiLayer.Visibility != Microsoft.UI.Xaml.Visibility.Visible || AiTitle.Text != L10n.Get("AiActivityTitle") ||
            !App.CurrentApp.ConnectedClients.Contains("Hop CI") || !AiActivity.Text.Contains("Hop CI") ||
            !AiActivity.Text.Contains("read_page") || VisibleTabs().Any(t => t.Owner == null || t.OwnerName != "Hop CI") || StopAiButton.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
            throw new InvalidDataException("Missing localized AI activity or workspace tab group");
        await Capture("ai-sidebar");
        OnToggleSpace(this, new());
        // Leaving the space must bring back the home tab and hide every AI-owned tab.
        if (_active != home || VisibleTabs().Any(t => t.Owner != null))
            throw new InvalidDataException("User tab was not restored after leaving AI space");
        Close();
    }

    /// <summary>
    /// Maps a studio kind to the title given to ShowOverlayPanel. Any other kind throws, so
    /// ShowStudio fails for unknown names.
    /// </summary>
    private static string StudioTitle(string studio) => studio switch
    {
        "job" => "JobStudio",
        "creator" => "CreatorStudio",
        "commerce" => "CommerceStudio",
        "developer" => "DeveloperStudio",
        _ => throw new ArgumentException("Unknown workbench.")
    };

    /// <summary>
    /// Passes false to ShowMessage, where OpenStudioPage passes true for an invalid address.
    /// </summary>
    internal void ShowJobReminder(string message) => ShowMessage(message, false);

    private async Task OpenStudioPage(string url)
    {
        // An address that WebAddress.Parse rejects shows a message and opens no tab.
        var page = WebAddress.Parse(url)?.Url;
        if (page is null)
        {
            ShowMessage(L10n.Get("InvalidAddress"), true);
            return;
        }
        // When CreateTabAsync yields no tab, the overlay stays open and nothing is navigated.
        if (await CreateTabAsync() is null) return;
        HideOverlay();
        NavigateActive(page);
    }

    /// <summary>
    /// Adds five input boxes and a live projection line to the editor. It returns a reader that
    /// parses the boxes on demand and throws the same parse errors that the projection line shows.
    /// </summary>
    private static Func<CommerceListing> AddCommerceFields(
        Microsoft.UI.Xaml.Controls.StackPanel editor,
        CommerceListing? listing)
    {
        var sku = new Microsoft.UI.Xaml.Controls.TextBox { Header = "SKU", MaxLength = 120, Text = listing?.Sku ?? "" };
        var currency = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L10n.Get("CommerceCurrency"), MaxLength = 3, Text = listing?.Currency ?? ""
        };
        var price = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L10n.Get("CommerceUnitPrice"), MaxLength = 24, Text = listing?.UnitPrice.ToString() ?? ""
        };
        var cost = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L10n.Get("CommerceUnitCost"), MaxLength = 24, Text = listing?.UnitCost.ToString() ?? ""
        };
        var stock = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = L10n.Get("CommerceStock"), MaxLength = 8, Text = listing?.Stock.ToString() ?? ""
        };
        var fields = new[] { sku, currency, price, cost, stock };
        foreach (var field in fields) editor.Children.Add(field);
        // The projection line sits below the five boxes and shows either the totals or the parse
        // error message.
        var result = Body("");
        editor.Children.Add(result);
        void Refresh()
        {
            try
            {
                var value = CommerceListing.Parse(sku.Text, currency.Text, price.Text, cost.Text, stock.Text,
                    System.Globalization.CultureInfo.CurrentCulture);
                result.Text = L10n.Format("CommerceProjection", value.Currency,
                    value.InventoryRevenue.ToString("N2"), value.InventoryGrossProfit.ToString("N2"));
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException) { result.Text = ex.Message; }
        }
        foreach (var field in fields) field.TextChanged += (_, _) => Refresh();
        // The initial call fills the projection line before the user types anything.
        Refresh();
        // The boxes show the current culture's numbers, so they are read back in that culture.
        return () => CommerceListing.Parse(sku.Text, currency.Text, price.Text, cost.Text, stock.Text,
            System.Globalization.CultureInfo.CurrentCulture);
    }

    private void ShowStudio(string studio, string? selected = null)
    {
        // Studios are never shown in a private window.
        if (_private) return;
        ShowOverlayPanel(PanelKind.Studio, StudioTitle(studio));
        var store = App.CurrentApp.Studios;
        IReadOnlyList<StudioRecord> records;
        try { records = store.List(studio); }
        catch (Exception) { OverlayBody.Children.Add(Body(L10n.Get("OperationFailed"))); return; }
        if (studio == "commerce")
        {
            var totals = StudioReports.Inventory(records);
            // The store can hold several currencies, so each totals entry gets its own line.
            foreach (var total in totals)
                OverlayBody.Children.Add(Body(L10n.Format("CommerceProjection", total.Currency,
                    total.Revenue.ToString("N2"), total.GrossProfit.ToString("N2"))));
        }
        if (studio == "creator")
            OverlayBody.Children.Add(ActionButton("CreatorCopyCsv", () =>
                CopyStudioText(StudioReports.CreatorCsv(store.List("creator").Take(100)))));
        var entries = new Microsoft.UI.Xaml.Controls.ComboBox
        {
            Header = L10n.Get("StudioRecords"), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
        };
        // Item 0 is always the "new record" entry, which shifts each record one place down the
        // list.
        entries.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = L10n.Get("StudioNew") });
        foreach (var record in records)
            entries.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem
            {
                Content = record.Title + " · " + L10n.Get("StudioState_" + record.State) + (record.Due is { } due ? " · " + due.ToLocalTime().ToString("g") : ""),
                Tag = record
            });
        OverlayBody.Children.Add(entries);
        var editor = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        OverlayBody.Children.Add(editor);
        entries.SelectionChanged += (_, _) =>
        {
            editor.Children.Clear();
            // The "new" entry has no record tag, so record is set to null and the editor opens
            // blank.
            if (entries.SelectedItem is not Microsoft.UI.Xaml.Controls.ComboBoxItem { Tag: StudioRecord record }) record = null!;
            // After a save the panel is rebuilt from a fresh list, reselecting the saved record
            // by its id, so a new record is selected too.
            AddStudioFields(editor, studio, record, id => ShowStudio(studio, id));
        };
        // Example: when the selected id belongs to the third record, FindIndex gives 2 and
        // SelectedIndex becomes 3. An unknown or null id gives -1, which selects the "new" entry.
        var index = selected is null ? -1 : Array.FindIndex(records.ToArray(), r => r.Id == selected);
        // Changing SelectedIndex raises SelectionChanged, and that handler fills the editor.
        entries.SelectedIndex = index + 1;
    }

    private static void CopyStudioText(string text)
    {
        // The text is placed on the system clipboard inside a DataPackage.
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }
}
