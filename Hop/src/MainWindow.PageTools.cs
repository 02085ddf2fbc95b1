/*
 * Starts the window, handles feedback mail and WeChat pairing, and runs AI page tools against the
 * current tab. ShowStartupAsync runs once: it picks a throwaway profile folder for private windows
 * or the shared environment otherwise, opens the first tab and completes _ready with whether that
 * worked. The pairing dialog and ConfirmAI share the _aiDialogs gate, so only one of them is open
 * at a time. RunPageToolAsync checks the tab, finds its isolated context and routes each tool,
 * asking ConfirmAI before sensitive actions. CallPageFunction carries every page call through
 * Runtime.callFunctionOn.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hop.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.ApplicationModel.Resources;
using QRCoder;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Hop;

public sealed partial class MainWindow : Window
{
    public async Task ShowStartupAsync()
    {
        // The flag is set before the first await, so a second call made while startup is still
        // running also returns at once.
        if (_started)
        {
            return;
        }

        _started = true;
        UpdateCaptionTheme();
        ApplyStaticText();
        CaptionSpacer.Width = new GridLength(0);
        RegisterShortcuts();
        if (_private)
        {
            PrivateMark.Visibility = Visibility.Visible;
            // The accent brush is applied only when the resource exists and is a Brush; otherwise
            // PrivateMark keeps its default background.
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("AccentFillColorDefaultBrush", out var accent) && accent is Brush brush)
            {
                PrivateMark.Background = brush;
            }
        }

        // With another instance running, the method shows a message and stops before any
        // environment or tab is created, so it leaves _ready unset.
        if (_alreadyRunning)
        {
            Toolbar.Visibility = Visibility.Collapsed;
            NewTabButton.Visibility = Visibility.Collapsed;
            ShowMessage(L10n.Get("AlreadyRunning"), false);
            return;
        }

        try
        {
            if (_private)
            {
                // Each private window gets a new user data folder under the temp path, named with
                // a GUID in "N" form (32 hex digits, no dashes), so its profile is kept apart from
                // other windows.
                _privateFolder = Path.Combine(Path.GetTempPath(), "Hop", "private-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_privateFolder);
                _environment = await CoreWebView2Environment.CreateWithOptionsAsync(null, _privateFolder, new CoreWebView2EnvironmentOptions());
                HomeHint.Text = L10n.Get("PrivateBody");
                HomeHint.Visibility = Visibility.Visible;
            }
            else
            {
                _environment = await App.CurrentApp.EnsureSharedEnvironmentAsync();
            }
            App.CurrentApp.EnsureBlockerAsync();
            // _ready is copied before tab creation is awaited, so the result completes the task
            // source that was current at that point.
            var ready = _ready;
            var tab = await CreateTabAsync(true, null, null);
            // ready becomes true only when CreateTabAsync returned a tab; a null tab makes it
            // false.
            ready.TrySetResult(tab != null);
            // Smoke runs go straight to the smoke test, other non-private windows check for
            // updates, and private windows do neither.
            if (App.SmokeDirectory != null)
            {
                await RunSmokeAsync(App.SmokeDirectory);
            }
            else if (!_private)
            {
                CheckForUpdates();
            }
        }
        catch (Exception ex)
        {
            // Any failure while setting up the environment or tab resolves _ready as false; in a
            // smoke run the exception text is written to error.txt and the process exits with code
            // 1.
            _ready.TrySetResult(false);
            if (App.SmokeDirectory != null)
            {
                File.WriteAllText(Path.Combine(App.SmokeDirectory, "error.txt"), ex.ToString());
                Environment.Exit(1);
            }
            ShowMessage(L10n.Get("WebView2Missing"), true);
        }
    }

    private async Task FeedbackAsync()
    {
        try
        {
            var url = FeedbackMail.Mailto(HopVersion.Current, WindowsVersionLabel());
            // A launch that returns false and one that throws both end in the same message.
            if (!await Windows.System.Launcher.LaunchUriAsync(new Uri(url)))
            {
                ShowMessage(L10n.Get("FeedbackUnavailable"), true);
            }
        }
        catch (Exception)
        {
            ShowMessage(L10n.Get("FeedbackUnavailable"), true);
        }
    }

    private async Task ShowWeChatPairingAsync(App app)
    {
        // The linked source is cancelled when the window closes or when the person closes the
        // dialog.
        using var pairing = CancellationTokenSource.CreateLinkedTokenSource(_closed.Token);
        var image = new Image { Width = 240, Height = 240, Visibility = Visibility.Collapsed };
        var status = Body(L10n.Get("WeChatGenerating"));
        var done = new Button { Content = L10n.Get("Close"), Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(image);
        panel.Children.Add(status);
        panel.Children.Add(done);

        var dialog = new ContentDialog
        {
            Title = L10n.Get("WeChatPersonal"),
            Content = panel,
            CloseButtonText = L10n.Get("Cancel"),
            XamlRoot = Root.XamlRoot
        };
        void Close(object sender, RoutedEventArgs args)
        {
            pairing.Cancel();
            dialog.Hide();
        }
        done.Click += Close;
        // Waiting ends with an exception if the window closes before another AI dialog lets go of
        // the gate.
        await _aiDialogs.WaitAsync(_closed.Token);
        try
        {
            using var registration = _closed.Token.Register(() => dialog.Hide());
            // The dialog is shown first and pairing runs alongside it; after the dialog closes,
            // pairing is cancelled and awaited so it has ended before the gate is released.
            var task = dialog.ShowAsync().AsTask();
            var generation = GenerateWeChatCodeAsync(app, image, status, done, dialog, pairing.Token);
            await task;
            pairing.Cancel();
            await generation;
        }
        finally
        {
            _aiDialogs.Release();
        }
    }

    // Pairs inside the open dialog: the QR code to scan, the phone's progress, then the outcome.
    // Closing the dialog cancels the token, and pairing then ends without a word.
    private async Task GenerateWeChatCodeAsync(App app, Image image, TextBlock status, Button done, ContentDialog dialog, CancellationToken token)
    {
        try
        {
            await app.ConnectWeChat(async content =>
            {
                // The pairing content is encoded at error correction level M and drawn at 8 pixels
                // per module.
                using var png = new PngByteQRCode(QRCodeGenerator.GenerateQrCode(content, QRCodeGenerator.ECCLevel.M));
                var bitmap = new BitmapImage();
                using var stream = new MemoryStream(png.GetGraphic(8)).AsRandomAccessStream();
                await bitmap.SetSourceAsync(stream);
                image.Source = bitmap;
                image.Visibility = Visibility.Visible;
                status.Text = L10n.Get("WeChatScan");
            }, key => status.Text = L10n.Get(key), token);
            image.Visibility = Visibility.Collapsed;
            status.Text = L10n.Get(app.WeChatStatus);
            // Once paired there is nothing left to cancel; the done button closes the dialog.
            dialog.CloseButtonText = "";
            done.Visibility = Visibility.Visible;
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch (Exception)
        {
            // On a failure that was not a cancellation, the dialog stays open with the error text
            // and its Cancel button.
            image.Visibility = Visibility.Collapsed;
            status.Text = L10n.Get("WeChatPairFailed");
        }
    }

    // The one question put to the person for AI work: approving this machine, a sensitive page
    // action, a deletion. Only the allow button says yes; the token closes the dialog as a no.
    internal async Task<bool> ConfirmAI(string message, CancellationToken token)
    {
        var dialog = new ContentDialog
        {
            Content = Body(message),
            PrimaryButtonText = L10n.Get("AiAllow"),
            CloseButtonText = L10n.Get("Cancel"),
            XamlRoot = Root.XamlRoot
        };
        // Only one AI dialog runs at a time; a token cancelled while waiting throws
        // OperationCanceledException.
        await _aiDialogs.WaitAsync(token);
        try
        {
            // The token may be cancelled off the UI thread (an MCP request ending), so the dialog
            // is hidden through the dispatcher.
            using var registration = token.Register(() => DispatcherQueue.TryEnqueue(() => dialog.Hide()));
            // A cancelled token hides the dialog, which then returns a non-primary result; the
            // second check also turns a click that lands after cancellation into a no.
            return await dialog.ShowAsync() == ContentDialogResult.Primary && !token.IsCancellationRequested;
        }
        finally
        {
            _aiDialogs.Release();
        }
    }

    private async Task<string> RunPageToolAsync(BrowserTab tab, string tool, JsonObject args, CancellationToken token)
    {
        // The assertion is checked only in debug builds.
        Debug.Assert(tab.WebView.CoreWebView2 != null);
        var core = tab.WebView.CoreWebView2;
        var url = core.Source;
        // The tool needs a loaded http or https page in a tab that has not failed.
        if (!IsWeb(url) || tab.Failed || tab.IsLoading)
        {
            throw new InvalidOperationException("Wait for an HTTP(S) page to load.");
        }
        var context = await PageContext(tab);
        var documentId = tab.RefBase;
        // The tab's RefBase and Owner are sent to the page function as refBase and refClient.
        args["refBase"] = tab.RefBase;
        args["refClient"] = tab.Owner;
        // Run reads tool and args each time it is called, so later changes to either reach the
        // page.
        Task<JsonNode> Run(JsonNode? previous) => CallPageFunction(core, context, tool, args, previous, url);
        if (tool == "upload_file")
        {
            return await UploadFileAsync(tab, context, args, token);
        }
        // A screenshot with no mode is allowed; any given mode other than visual is refused.
        if (tool == "screenshot" && (string?)args["mode"] is string mode && mode != "visual")
        {
            throw new ArgumentException("Use mode visual for a live screenshot.");
        }
        if (tool == "screenshot")
        {
            // Run reads tool when it is called, so this rename changes the op sent to the page
            // function.
            tool = "windows_audit_viewport";
            return await ScreenshotAsync(async () => await Run(null), core, context, documentId, tab.Owner!, url, token);
        }
        if (tool == "print_pdf")
        {
            // A PDF starts as a full-page capture with HTML from the page's screenshot op, then is
            // exported into the tab's download folder.
            args["fullPage"] = true;
            args["requireHTML"] = true;
            tool = "screenshot";
            var capture = await Run(null);
            return await ExportPdfAsync(capture, token, tab.DownloadFolder);
        }
        var result = await Run(null);
        if (tool == "wait_for")
        {
            // The timeout defaults to 5000 ms and is clamped to 0–30000, so 60000 waits at most 30
            // s; the page is polled every 200 ms until found is true, after at least one call.
            var until = DateTime.UtcNow.AddMilliseconds(Math.Clamp(args["timeout"]?.GetValue<int>() ?? 5000, 0, 30000));
            while (result["found"]?.GetValue<bool>() != true && DateTime.UtcNow < until)
            {
                await Task.Delay(200, token);
                result = await Run(null);
            }
        }
        // For these tools the first Run only inspects the target; a result with neither doc nor
        // fields is returned as it stands, without the ok wrapper.
        if (tool is "click" or "press_key" or "type_text" or "select_option" or "fill_form")
        {
            if (result["doc"] == null && result["fields"] == null)
            {
                return result.ToJsonString();
            }
            var action = (string?)result["actionName"];
            if (string.IsNullOrEmpty(action))
            {
                action = (string?)result["buttonValue"] ?? "";
            }
            // Only a click, text typed with submit set, or Enter or Space can trigger the named
            // action, so only these ask for confirmation.
            bool canTriggerAction = tool == "click" ||
                (tool == "type_text" && args["submit"]?.GetValue<bool>() == true) ||
                (tool == "press_key" && ((string?)args["key"]) is "Enter" or "Space");
            if (canTriggerAction &&
                ActionPolicy.RequiresConfirmation(App.CurrentApp.Store.Settings.AskBeforeSensitiveActions, action, result["file"]?.GetValue<bool>() == true,
                    result["submit"]?.GetValue<bool>() == true && string.IsNullOrWhiteSpace(action)) &&
                !await ConfirmAI(L10n.Format("AiAction", tab.OwnerName, new Uri(url).Host, action), token))
            {
                throw new OperationCanceledException("User declined");
            }
            // The second call passes the first result as the approval, and the page then performs
            // the action.
            result = await Run(result);
        }
        token.ThrowIfCancellationRequested();
        // The answer is wrapped as ok with the payload field, or with the whole result when there
        // is no payload.
        return JsonSerializer.Serialize(new { ok = true, payload = result["payload"] ?? result });
    }

    /// <summary>
    /// Runs the page function once in the tab's isolated world and hands back its result by value.
    /// An exception thrown on the page becomes the tool's error, with the first line of its text.
    /// </summary>
    private static async Task<JsonNode> CallPageFunction(CoreWebView2 core, int context, string op, JsonObject args, JsonNode? approved, string url)
    {
        var called = await DevTools(core, "Runtime.callFunctionOn", new
        {
            executionContextId = context, functionDeclaration = PageFunction.Value, returnByValue = true, awaitPromise = true,
            arguments = new object[] { new { value = op }, new { value = args }, new { value = approved }, new { value = url } }
        });
        // Only the first line of the page exception's description is kept, with a fixed text when
        // the page gives none.
        if (called["exceptionDetails"] is { } failure)
            throw new InvalidOperationException(((string?)failure["exception"]?["description"] ?? "Page action failed").Split('\n')[0]);
        // The result is taken to be present on success and is returned as a JSON value, not a
        // remote reference.
        return called["result"]!["value"]!;
    }
}
