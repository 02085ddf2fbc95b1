/*
 * Builds the main window's browser tabs and handles clearing history. CreateTabAsync makes a
 * WebView2 and a tab header, which is a select button plus a close button that appears on hover or
 * focus. It records them in a BrowserTab, inserts that at matching positions in the shared _tabs
 * list and TabStrip, and then initializes the view against the shared _environment. Owned tabs are
 * set up through DevTools, which sends one protocol call and parses the reply. ClearHistoryAsync
 * asks the user to confirm before clearing the store's history.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Hop.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;

namespace Hop;

public sealed partial class MainWindow
{
    // Asks before clearing the history; once agreed, clears it and redraws the history panel.
    private async Task ClearHistoryAsync()
    {
        var dialog = new ContentDialog
        {
            Title = L10n.Get("ClearHistory"),
            Content = L10n.Get("ClearHistoryConfirm"),
            PrimaryButtonText = L10n.Get("Clear"),
            CloseButtonText = L10n.Get("Cancel"),
            XamlRoot = Root.XamlRoot,
        };
        // Any result other than Primary, including dismissing the dialog, leaves the history
        // untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        App.CurrentApp.Store.ClearHistory();
        // The panel is refilled only when the history panel is the one currently shown.
        if (_panel == PanelKind.History)
        {
            FillHistory();
        }
    }

    // Creates a tab and adds it to the tab strip. A tab with an owner gets the print-request bridge
    // and the injected scripts.
    private async Task<BrowserTab?> CreateTabAsync(bool select = true, string? owner = null, string? ownerName = null)
    {
        // Both early exits return null before any UI is built, so callers must handle a null tab.
        if (_environment == null)
        {
            return null;
        }

        if (_tabs.Count >= TabLimit)
        {
            ShowMessage(L10n.Get("TabsLimit"), false);
            return null;
        }

        var webView = new WebView2();
        // The view joins DocumentHost at once but is kept collapsed further down.
        DocumentHost.Children.Add(webView);
        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Text = L10n.Get("Untitled"),
        };
        var chrome = new Grid
        {
            Height = 32,
            MinWidth = 120,
            MaxWidth = 220,
            Margin = new Thickness(2, 0, 2, 0),
            CornerRadius = new CornerRadius(10),
        };
        chrome.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        chrome.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var selectButton = new Button
        {
            Content = title,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        var closeButton = new Button
        {
            Content = "×",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 18,
            Width = 28,
            Height = 28,
            MinWidth = 0,
            Padding = new Thickness(0),
            Opacity = 0,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        SetTip(closeButton, "CloseTab");
        Grid.SetColumn(closeButton, 1);
        chrome.Children.Add(selectButton);
        chrome.Children.Add(closeButton);
        var tab = new BrowserTab
        {
            Owner = owner,
            OwnerName = ownerName ?? owner,
            WebView = webView,
            Chrome = chrome,
            TitleBlock = title,
            CloseButton = closeButton,
        };
        // The pointer state lets LostFocus keep the close button visible if the pointer is still
        // over the header. For example, tabbing away while hovering leaves Opacity at 1.
        bool pointerInside = false;
        chrome.PointerEntered += (_, _) =>
        {
            pointerInside = true;
            closeButton.Opacity = 1;
        };
        chrome.PointerExited += (_, _) =>
        {
            pointerInside = false;
            closeButton.Opacity = 0;
        };
        closeButton.GotFocus += (_, _) => closeButton.Opacity = 1;
        closeButton.LostFocus += (_, _) => closeButton.Opacity = pointerInside ? 1 : 0;
        selectButton.Click += (_, _) => SelectTab(tab);
        closeButton.Click += (_, _) => CloseTab(tab, false);

        // An owned tab goes right after the last tab with the same owner. Otherwise index becomes
        // Count-1, which appends it. For tabs [A, B(owner x), C], a new x tab gets index 1 and is
        // inserted at 2, between B and C. Using one index for both collections keeps _tabs and
        // TabStrip aligned.
        int index = owner == null ? -1 : _tabs.FindLastIndex(candidate => candidate.Owner == owner);
        if (index < 0)
        {
            index = _tabs.Count - 1;
        }

        _tabs.Insert(index + 1, tab);
        TabStrip.Children.Insert(index + 1, chrome);
        // The header shows only when its ownership matches the current space: owned tabs in the AI
        // space, unowned tabs outside it.
        chrome.Visibility = (owner != null) == _aiSpace ? Visibility.Visible : Visibility.Collapsed;
        webView.Visibility = Visibility.Collapsed;
        try
        {
            await webView.EnsureCoreWebView2Async(_environment);
            // While awaiting initialization, the window may close or the tab may be removed; in
            // that case nothing is wired and null is returned.
            if (_closed.IsCancellationRequested || !_tabs.Contains(tab))
            {
                return null;
            }

            // The binding and its listener are set up before Runtime.enable. Both scripts are
            // registered for every new document, and the second one runs in the isolated world
            // named World.
            if (owner != null)
            {
                await DevTools(webView.CoreWebView2, "Page.enable", new { });
                await DevTools(webView.CoreWebView2, "Runtime.addBinding", new { name = "hopPrintRequested" });
                webView.CoreWebView2.GetDevToolsProtocolEventReceiver("Runtime.bindingCalled").DevToolsProtocolEventReceived +=
                    (sender, args) =>
                    {
                        // bindingCalled fires for any binding, so the name is checked before
                        // opening the browser print dialog.
                        if (JsonNode.Parse(args.ParameterObjectAsJson)?["name"]?.GetValue<string>() == "hopPrintRequested")
                        {
                            sender.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                        }
                    };
                await DevTools(webView.CoreWebView2, "Runtime.enable", new { });
                await DevTools(
                    webView.CoreWebView2,
                    "Page.addScriptToEvaluateOnNewDocument",
                    new { source = Asset("ai-native.js") });
                await DevTools(
                    webView.CoreWebView2,
                    "Page.addScriptToEvaluateOnNewDocument",
                    new { source = Guard.Value, worldName = World });
            }

            string? smokeDirectory = App.SmokeDirectory;
            // With a smoke directory set, the host hop-smoke.test serves files from its fixture
            // folder, using the Deny access kind.
            if (smokeDirectory != null)
            {
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "hop-smoke.test",
                    Path.Combine(smokeDirectory, "fixture"),
                    CoreWebView2HostResourceAccessKind.Deny);
            }

            Wire(tab);
        }
        catch
        {
            // A failed setup removes the half-built tab, and the exception is rethrown to the
            // caller.
            CloseTab(tab, true);
            throw;
        }

        if (select)
        {
            SelectTab(tab);
        }

        return tab;
    }

    // Calls a DevTools protocol method and returns its JSON response.
    private static async Task<JsonNode> DevTools(CoreWebView2 core, string method, object parameters)
    {
        // Parameters are serialized with System.Text.Json, so an empty anonymous object becomes
        // "{}". The reply is parsed and assumed non-null.
        string response = await core.CallDevToolsProtocolMethodAsync(method, JsonSerializer.Serialize(parameters));
        return JsonNode.Parse(response)!;
    }
}
