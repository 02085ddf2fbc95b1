using System.Text.RegularExpressions;

namespace Hop.Core;

/// <summary>Browser-grade address bar reading: one token, either a site or a search.</summary>
public static class AddressParser
{
    private static readonly Regex Scheme = new(
        @"^[a-z][a-z0-9+.-]*:",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>host:port where the host part is either a bracketed literal ("[...]") or a run without ":" or "/?#" — the official bar's host:port reading.</summary>
    private static readonly Regex HostWithPort = new(
        @"^(?:[^:/?#]+|\[[^\]]+\]):[0-9]+(?:[/?#]|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Compared with the Scheme match, which includes the colon, so each entry keeps its trailing
    /// colon. "site:a.com" is a search, not an unknown scheme.
    /// </summary>
    private static readonly HashSet<string> SearchOperators = new(StringComparer.OrdinalIgnoreCase)
    {
        "site:", "inurl:", "intitle:", "filetype:", "before:", "after:", "related:",
    };

    /// <summary>Reads user text into what it is. One rule: either it names a website (a host, possibly with scheme and port) or it is searched for — text with any other scheme, such as <c>ws://…</c>, <c>telnet://…</c> or <c>chrome://settings</c>, is neither and stays invalid.</summary>
    public static AddressInput Parse(string text)
    {
        // Trimmed first, so whitespace-only text counts as empty, and the later checks never see a
        // leading or trailing space.
        var input = text.Trim();

        if (input.Length == 0)
        {
            return AddressInput.Empty.Instance;
        }

        // One rule, with the scheme set as the only exception: a url's normal surface — its fragment too — is navigable, while an explicit scheme is either http(s) (open) or nothing we read (invalid, never a search).
        if (input.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
        {
            // Text that starts with http: or https: but fails the strict parse is invalid. It is
            // never sent to search.
            return WebAddress.Parse(input) is { } explicitUrl
                ? new AddressInput.Open(explicitUrl)
                : AddressInput.Invalid.Instance;
        }

        // Protocol-relative still names a host — a scheme is the accident, so "//a.com/b" opens instead of searching.
        var host = input.StartsWith("//", StringComparison.Ordinal) ? input[2..] : input;
        if (WebAddress.Parse("https://" + host) is { } site && (site.Host.Contains('.')
                                                                || site.Host == "localhost"
                                                                || site.Host.StartsWith('[')))
        {
            return new AddressInput.Open(site);
        }

        var match = Scheme.Match(input);
        // "//" text that failed as a site is invalid. Host:port text such as "foo:8080" still
        // matches Scheme, so HostWithPort keeps it a search.
        if (input.StartsWith("//", StringComparison.Ordinal) ||
            match.Success && !SearchOperators.Contains(match.Value) && !HostWithPort.IsMatch(input))
        {
            return AddressInput.Invalid.Instance;
        }

        return new AddressInput.Search(input);
    }
}
