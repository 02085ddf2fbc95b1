/*
 * Holds two window tasks: a daily update check against a paged release feed, and the delivery of a
 * local file to an element on a tab's page through DevTools calls. The update loop keeps the
 * newest matching release in _release and shows or hides UpdateButton. An upload can run in one of
 * two modes. In drop mode, a page-side carrier object receives the file and then dispatches it. In
 * chooser mode, the file chooser dialog is intercepted and the element it reports receives the
 * file. Both modes check that the page has not changed before handing over the file, and both
 * release their DevTools state before any captured failure is rethrown.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks.Sources;
using Microsoft.Windows.ApplicationModel.Resources;
using Hop.Core;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Web.WebView2.Core;
using IoPath = System.IO.Path;

namespace Hop;

public sealed partial class MainWindow : Window
{
    private enum PanelKind
    {
        None,
        Bookmarks,
        History,
        Downloads,
        Settings,
        Reader,
        Licenses,
        Studio,
        Sites,
    }

    /// <summary>
    /// Runs until _closed is cancelled; the do-while form makes the first check immediate, and
    /// later checks wait a day each.
    /// </summary>
    async void CheckForUpdates()
    {
        try
        {
            var token = _closed.Token;

            using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
            do
            {
                // A failed check is ignored and retried on the next tick; a failure after
                // cancellation instead escapes to the outer catch and ends the loop.
                try
                {
                    // Every architecture other than Arm64 is queried as x64.
                    var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
                    var current = Version.Parse(HopVersion.Current);
                    WindowsRelease? latest = null;
                    for (var page = 1; ; page++)
                    {
                        using var request = Request(new Uri($"{WindowsRelease.Feed}?per_page=100&page={page}"));
                        using var response = await Updates.SendAsync(request, token);
                        response.EnsureSuccessStatusCode();
                        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
                        // The threshold rises to the best version found so far, so a later page
                        // only replaces latest with something newer; a page with no newer match
                        // keeps the previous result.
                        latest = WindowsRelease.Latest(document.RootElement, latest?.Version ?? current, architecture) ?? latest;
                        // A short page ends paging: with 250 releases, pages of 100, 100 and 50
                        // are read and the third stops the loop.
                        if (document.RootElement.GetArrayLength() < 100) break;
                    }
                    _release = latest;
                    UpdateButton.Visibility = latest == null ? Visibility.Collapsed : Visibility.Visible;
                }
                catch (Exception ex) when (!token.IsCancellationRequested) { }
            }
            while (await timer.WaitForNextTickAsync(token));
        }
        catch (OperationCanceledException) { }
    }
    async Task<string> UploadFileAsync(BrowserTab tab, int context, JsonObject args, CancellationToken token)
    {
        var reference = (string?)args["ref"];
        var selector = (string?)args["selector"];
        // Both empty or both given make the two tests equal, and either case is rejected.
        if (string.IsNullOrWhiteSpace(reference) == string.IsNullOrWhiteSpace(selector)) throw new ArgumentException("Specify exactly one ref or selector");
        var path = AiUploadPath.CheckFile((string?)args["path"] ?? "");
        // A missing mode means chooser; any other string is rejected.
        var drop = (string?)args["mode"] switch { "drop" => true, "chooser" or null => false, _ => throw new ArgumentException("Use chooser or drop") };
        var core = tab.WebView.CoreWebView2; var url = core.Source; var document = tab.RefBase;
        // Declining raises cancellation so the caller sees the upload as cancelled rather than
        // failed.
        if (ActionPolicy.RequiresConfirmation(App.CurrentApp.Store.Settings.AskBeforeSensitiveActions, "", true, false) && !await ConfirmAI(L10n.Format("AiAction", tab.OwnerName, new Uri(url).Host, IoPath.GetFileName(path)), token)) throw new OperationCanceledException("User declined");
        var pageArgs = new { @ref = reference, selector, mode = drop ? "drop" : "chooser", document, sequence = tab.Owner }; string? carrier = null; Exception? failure = null;
        if (drop)
        {
            // The carrier's object id stays valid in the page until it is released below.
            var target = await InvokePageFunction("upload_target", new { }); carrier = (string?)target["objectId"] ?? throw new InvalidOperationException("Missing file carrier");
            try
            {
                EnsureSamePage();
                // Checks the path again at the moment of use; while the handle is open, other
                // processes can read the file but not write to it.
                using var content = File.Open(AiUploadPath.CheckFile(path), FileMode.Open, FileAccess.Read, FileShare.Read);
                await DevTools(core, "DOM.setFileInputFiles", new { objectId = carrier, files = new[] { path } });
                var ready = await InvokePageFunction("upload_drop", new { objectId = carrier });
                if ((bool?)ready["value"] != true) throw new InvalidOperationException("Drop target changed");
            }
            catch (Exception ex) { failure = ex; }
            // Runs whether or not the steps above failed, then any failure is rethrown with its
            // original stack trace.
            await DevTools(core, "Runtime.releaseObject", new { objectId = carrier });
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return "Drop dispatched; verify the page receipt";
        }
        // The completion source is made fresh for each upload; asynchronous continuations keep the
        // awaiting code from running inline where the result is set.
        await DevTools(core, "Page.getFrameTree", new { }); tab.UploadSelection = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var opened = core.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened"); int selected;
        opened.DevToolsProtocolEventReceived += tab.OnFileChooserOpened; string? delivered = null;
        try
        {
            EnsureSamePage();
            await DevTools(core, "Page.setInterceptFileChooserDialog", new { enabled = true });
            var ready = await InvokePageFunction("upload_target", new { });
            if ((bool?)ready["value"] != true) throw new InvalidOperationException("Stale upload ref");
            // Gives up with a timeout after five seconds or on cancellation; the received number
            // is used as the chooser's backend node id.
            selected = await tab.UploadSelection.Task.WaitAsync(TimeSpan.FromSeconds(5), token);
            EnsureSamePage();
            using var content = File.Open(AiUploadPath.CheckFile(path), FileMode.Open, FileAccess.Read, FileShare.Read);
            await DevTools(core, "DOM.setFileInputFiles", new { backendNodeId = selected, files = new[] { path } });
            delivered = "File delivered; verify the page receipt";
        }
        catch (Exception ex) { failure = ex; }
        // The subscription and the interception are always undone here, even after a failure,
        // before the failure is rethrown.
        opened.DevToolsProtocolEventReceived -= tab.OnFileChooserOpened;
        // The interception is switched off only for a tab that is still open.
        if (_tabs.Contains(tab)) await DevTools(core, "Page.setInterceptFileChooserDialog", new { enabled = false });
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return delivered!;

        // The result stays a remote object, so drop mode's carrier element keeps its object id;
        // extra is a DevTools call argument after the four fixed ones. The user gesture lets the
        // page open the file chooser.
        async Task<JsonNode> InvokePageFunction(string op, object extra)
        {
            // Every page call runs in the caller's execution context with the same tab state and
            // the URL captured at the start.
            var called = await DevTools(core, "Runtime.callFunctionOn", new
            {
                executionContextId = context, functionDeclaration = PageFunction.Value, awaitPromise = true, userGesture = true,
                arguments = new object[] { new { value = op }, new { value = pageArgs }, new { value = (object?)null }, new { value = url }, extra }
            });
            // Only the first line of the page's exception description is kept as the message.
            if (called["exceptionDetails"] is { } thrown)
                throw new InvalidOperationException(((string?)thrown["exception"]?["description"] ?? "Page action failed").Split('\n')[0]);
            return called["result"]!;
        }

        // Nothing is handed to a page other than the one the call began on.
        void EnsureSamePage()
        {
            // Compares against the ref base and URL captured when the upload began.
            if (tab.RefBase != document || core.Source != url) throw new InvalidOperationException("Page changed; call read_page again");
        }
    }
}
