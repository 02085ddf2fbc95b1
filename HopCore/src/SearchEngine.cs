/*
 * Builds search URLs by appending an encoded query to an engine's endpoint, and picks an engine
 * from a stored id or a region code. Parse matches the id case-insensitively against the known
 * engines and otherwise falls back to the region's recommendation. RegionFromCulture supplies that
 * region from a culture, or an empty string when none can be derived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Hop.Core;

public sealed record SearchEngine(string Id, string DisplayName, string Endpoint)
{
    public string Search(string query) => Endpoint + Encode(query);

    public static string Encode(string query)
        => Uri.EscapeDataString(query.Trim()).Replace("%20", "+", StringComparison.Ordinal);
}

public static class SearchEngines
{
    public static readonly SearchEngine Google = new("GOOGLE", "Google", "https://www.google.com/search?q=");
    public static readonly SearchEngine Bing = new("BING", "Bing", "https://www.bing.com/search?q=");
    public static readonly SearchEngine DuckDuckGo = new("DUCKDUCKGO", "DuckDuckGo", "https://duckduckgo.com/?q=");
    public static readonly SearchEngine YahooJapan = new("YAHOO_JAPAN", "Yahoo! JAPAN", "https://search.yahoo.co.jp/search?p=");
    public static readonly SearchEngine Naver = new("NAVER", "NAVER", "https://search.naver.com/search.naver?query=");
    public static readonly SearchEngine Yandex = new("YANDEX", "Yandex", "https://yandex.com/search/?text=");

    public static IReadOnlyList<SearchEngine> All { get; } =
        [Google, Bing, DuckDuckGo, YahooJapan, Naver, Yandex];

    /// <summary>
    /// A null region switches on null and gets Google; "kr" is upper-cased and gets Naver.
    /// </summary>
    public static SearchEngine Recommended(string? region) => region?.ToUpperInvariant() switch
    {
        "KR" => Naver,
        "RU" or "BY" => Yandex,
        _ => Google
    };

    public static SearchEngine Parse(string? id, string? region)
    {
        // A blank or unrecognised id falls through to the region's recommendation.
        if (!string.IsNullOrWhiteSpace(id))
            foreach (var engine in All)
                if (engine.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) return engine;
        return Recommended(region);
    }

    public static string RegionFromCulture(CultureInfo? culture)
    {
        try
        {
            // 0x7f is the invariant culture's LCID; neutral cultures such as "en" make RegionInfo
            // throw ArgumentException, which becomes an empty region.
            return culture == null || culture.Equals(CultureInfo.InvariantCulture) || culture.LCID == 0x7f
                ? ""
                : new RegionInfo(culture.Name).TwoLetterISORegionName;
        }
        catch (ArgumentException)
        {
            return "";
        }
    }
}
