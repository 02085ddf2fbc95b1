/*
 * Produces three outputs from the active page: a masked JPEG screenshot, a reader view of the
 * article, and a PDF. The screenshot path reads page state, captures through DevTools, reads the
 * state again, then masks and re-encodes the pixels. The reader path runs a bundled script in the
 * page and parses its result. The PDF path loads privacy-filtered HTML into a temporary hidden
 * WebView2 and prints it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Hop.Core;
using System.Text.Json.Nodes;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Hop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns base64 JPEG data. It throws if the page state read before the capture differs from
    /// the state read after it.
    /// </summary>
    static async Task<string> ScreenshotAsync(Func<Task<JsonNode?>> scan, CoreWebView2 core, int context, long refBase, string refClient, string url, CancellationToken token)
    {
        // Page state is read on both sides of the capture so the masks are known to match the
        // pixels that were captured.
        var before = await ScreenshotStateAsync(scan, core, context, refBase, refClient, url, token);
        token.ThrowIfCancellationRequested();
        var shot = await DevTools(core, "Page.captureScreenshot", new { format = "png", fromSurface = true, captureBeyondViewport = false });
        var after = await ScreenshotStateAsync(scan, core, context, refBase, refClient, url, token);
        if (!JsonNode.DeepEquals(before.Scan, after.Scan) || !JsonNode.DeepEquals(before.ClosedMasks, after.ClosedMasks))
            throw new InvalidOperationException("Screenshot viewport changed. Take a new screenshot.");
        token.ThrowIfCancellationRequested();
        var viewport = before.Scan["viewport"]!;
        // Page field masks and closed-control masks are merged into one array. Each mask is read
        // as left, top, right and bottom doubles.
        var masks = ((JsonArray)before.Scan["masks"]!).Concat(before.ClosedMasks).Select(mask => new ScreenshotMask(
            mask!["left"]!.GetValue<double>(),
            mask["top"]!.GetValue<double>(),
            mask["right"]!.GetValue<double>(),
            mask["bottom"]!.GetValue<double>())).ToArray();
        // The PNG bytes from DevTools are copied into an in-memory stream so that BitmapDecoder
        // can read them.
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            var data = Convert.FromBase64String(shot["data"]!.GetValue<string>());
            writer.WriteBytes(data);
            await writer.StoreAsync();
            // The stream is detached so that disposing the writer leaves it open for the decoder.
            writer.DetachStream();
        }
        // Writing leaves the position at the end, so it is rewound before decoding.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var pixels = (await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage)).DetachPixelData();
        // Apply is given both the decoded bitmap size and the viewport size with devicePixelRatio.
        // It then works on the pixel buffer, which is encoded below.
        ScreenshotMasks.Apply(pixels, (int)decoder.PixelWidth, (int)decoder.PixelHeight,
            (int)viewport["width"]!, (int)viewport["height"]!,
            viewport["devicePixelRatio"]!.GetValue<double>(), masks);
        using var output = new InMemoryRandomAccessStream();
        // The masked pixels are re-encoded as JPEG at 96 DPI, using the decoder's pixel
        // dimensions.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, decoder.PixelWidth,
            decoder.PixelHeight, 96, 96, pixels);
        await encoder.FlushAsync();
        output.Seek(0);
        using var read = new DataReader(output);
        // The checked cast throws OverflowException if the encoded size does not fit in an int.
        var encoded = new byte[checked((int)output.Size)];
        await read.LoadAsync((uint)encoded.Length);
        read.ReadBytes(encoded);
        token.ThrowIfCancellationRequested();
        return Convert.ToBase64String(encoded);
    }

    /// <summary>
    /// The page's own scan (viewport and field masks), then the masks for controls that only
    /// DevTools can reach.
    /// </summary>
    static async Task<(JsonNode Scan, JsonArray ClosedMasks)> ScreenshotStateAsync(Func<Task<JsonNode?>> scan, CoreWebView2 core, int context, long refBase, string refClient, string url, CancellationToken token) =>
        ((await scan())!, await AuditClosedControls(core, context, refBase, refClient, url, token));

    /// <summary>
    /// Any failure, including a missing page or a non-web URL, shows the same ReaderUnavailable
    /// message.
    /// </summary>
    async Task ShowReaderAsync()
    {
        var core = _active?.WebView.CoreWebView2;
        if (core == null || !IsWeb(_active?.Url)) { ShowMessage(L10n.Get("ReaderUnavailable"), true); return; }
        try
        {
            // The script is read from disk once and kept in _readerScript for later calls.
            _readerScript ??= await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "reader.js"));
            var payload = await core.ExecuteScriptAsync(_readerScript);
            var article = ArticleText.ParsePayload(payload);
            if (article != null) ShowReader(article);
            else ShowMessage(L10n.Get("ReaderUnavailable"), true);
        }
        catch { ShowMessage(L10n.Get("ReaderUnavailable"), true); }
    }

    /// <summary>
    /// Returns the path of the written PDF.
    /// </summary>
    async Task<string> ExportPdfAsync(JsonNode snapshot, CancellationToken token, string pdfFolder)
    {
        // A missing privacyFiltered flag counts as false, so export is refused unless the snapshot
        // is marked filtered and carries the html value.
        if (!((bool?)snapshot["privacyFiltered"]).GetValueOrDefault()
            || snapshot["html"] is not JsonValue privacyHtml)
            throw new InvalidOperationException("Page could not be privacy filtered");
        // The temporary view is inserted at index 0 of DocumentHost and does not take hit tests.
        var host = new WebView2 { IsHitTestVisible = false };
        DocumentHost.Children.Insert(0, host);
        try
        {
            await host.EnsureCoreWebView2Async(_environment);
            var core = host.CoreWebView2;
            core.Settings.IsWebMessageEnabled = false;
            await NavigateAndWait(core, () => core.NavigateToString(privacyHtml.GetValue<string>()), token);
            token.ThrowIfCancellationRequested();
            Directory.CreateDirectory(pdfFolder);
            var path = UniquePath(pdfFolder, "Hop.pdf");
            // If PrintToPdfAsync returns false, an IOException is thrown instead of returning the
            // path.
            if (!await core.PrintToPdfAsync(path, null)) throw new IOException("PDF export failed");
            return path;
        }
        finally { host.Close(); DocumentHost.Children.Remove(host); }
    }
}
