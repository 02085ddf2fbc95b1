/*
 * Static helpers for the main window that turn URLs into canonical hosts and site keys, look up
 * theme and localized resources, pick non-colliding download paths, format values and build
 * JavaScript function sources from asset files. Each script field is lazy, so its assets are read
 * on first use and the joined text is cached. PageFunction embeds the Guard script only when the
 * page has no hopAIFormGuard yet, then turns the guard on around the AIPage body.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Hop.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Text;
using FontFamily = Microsoft.UI.Xaml.Media.FontFamily;
using WinRT.Interop;

namespace Hop;

public sealed partial class MainWindow : Window
{
    private sealed record ChatPage(string Message, string MessageId, bool Incoming, bool Unsafe, bool ComposerEmpty, bool SendReady, int SentCount, bool ResumeSent, bool CanOpenResume, bool CanChooseResume, bool CanSendResume, string ResumeFile);
    /// <summary>
    /// Returns a canonical IDN host only for absolute http or https URLs; relative paths, other
    /// schemes and unparsable text yield null.
    /// </summary>
    private static string HostOf(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https") return HostNames.Canonical(uri.IdnHost);
        return null;
    }

    /// <summary>
    /// A null host stays null, so SiteKey is only ever called with a host.
    /// </summary>
    private static string PageSite(string url)
    {
        var host = HostOf(url);
        return host is null ? null : App.CurrentApp.Domains.SiteKey(host);
    }

    /// <summary>
    /// Falls back to a transparent brush when the theme resource is missing or is not a Brush.
    /// </summary>
    private static Brush ChromeBrush()
    {
        if (Application.Current.Resources.TryGetValue("SubtleFillColorSecondaryBrush", out var value) &&
            value is Brush secondary) return secondary;
        return new SolidColorBrush(Colors.Transparent);
    }
    /// <summary>
    /// The same localized text serves as both tooltip and accessible name, so the two stay in step.
    /// </summary>
    private static void SetTip(DependencyObject element, string key)
    {
        var text = L10n.Get(key);
        ToolTipService.SetToolTip(element, text);
        AutomationProperties.SetName(element, text);
    }

    /// <summary>
    /// Path.GetFileName keeps only the last segment of the given name, and invalid characters
    /// become underscores. For example, if "b.txt" exists, "dir/b.txt" becomes "b (2).txt", then "b
    /// (3).txt", and so on.
    /// </summary>
    private static string UniquePath(string directory, string fileName)
    {
        var name = string.IsNullOrWhiteSpace(fileName) ? "download" : Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(name) || name is "." or "..") name = "download";
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
        var result = Path.Combine(directory, name);
        if (!File.Exists(result)) return result;
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        // Numbered candidates run from 2 through 999.
        for (var index = 2; index < 1000; index++)
        {
            result = Path.Combine(directory, $"{stem} ({index.ToString(CultureInfo.InvariantCulture)}){extension}");
            if (!File.Exists(result)) return result;
        }
        // After 998 taken names, the first 8 hex digits of a new GUID are appended; this path is
        // returned without an existence check.
        return Path.Combine(directory, $"{stem}-{Guid.NewGuid().ToString("N")[..8]}{extension}");
    }
    private static readonly Lazy<string> Guard =
        new(() => Asset("AIFormGuard.js") + "\nif (globalThis.hopAIFormGuard) globalThis.hopAIFormGuard.enabled = false;");
    /// <summary>
    /// The upload and screenshot assets replace the placeholder inside AIPage, and the finally
    /// block turns the guard off again even when the body throws.
    /// </summary>
    private static readonly Lazy<string> PageFunction = new(() =>
        "function(op,args,approved,expectedURL) {\n" + Asset("ArticleReader.js") + "\n" +
        Asset("protected-fields.js") + "\n" +
        "if (!globalThis.hopAIFormGuard) {\n" + Guard.Value + "\n}\n" +
        "const guardState=globalThis.hopAIFormGuard; guardState.enabled=true; try {\n" +
        Asset("AIPage.js").Replace("/* HOP_ACTION_EXTENSION */", Asset("upload.js") + "\n" +
            Asset("screenshot-audit.js")) + "\n} finally { guardState.enabled=false; } }");
    private static readonly Lazy<string> JobScript = new(() =>
        "function(platform,expectedUrl,operation,target,expectedId,expectedMessage,expectedFile) {\n" +
        Asset("protected-fields.js") + "\n" + Asset("job-chat.js") + "\n}");
    private static readonly JsonSerializerOptions JobJson = new(JsonSerializerDefaults.Web);
    private static readonly Lazy<HomeSiteCatalog> SuggestedSites = new(() =>
    {
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", "SiteCatalog.json"));
        return HomeSiteCatalog.Read(stream);
    });
    private static readonly Lazy<string> TranslationScript = new(() => Asset("translation.js"));
    /// <summary>
    /// Splits minutes into two-digit hours and minutes without wrapping, so 125 gives "02:05" and
    /// 1500 gives "25:00".
    /// </summary>
    internal static string FormatMinutes(int minutes) => FormattableString.Invariant($"{minutes / 60:00}:{minutes % 60:00}");

    internal static string ToJson(object data)
    {
        return JsonSerializer.Serialize(data);
    }

    /// <summary>
    /// The result text is used when an HTTP status was recorded; otherwise the unavailable text is
    /// shown.
    /// </summary>
    internal static string DescribeCheck(SiteObservation check)
    {
        return check.HttpStatus is { } status
            ? L10n.Format("DeveloperCheckResult", status, check.Milliseconds, check.CheckedAt.ToLocalTime().ToString("g"))
            : L10n.Get("DeveloperCheckUnavailable");
    }

    /// <summary>
    /// A single shared client with cookies turned off and a ten-minute timeout.
    /// </summary>
    private static readonly HttpClient Updates = new(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
}
