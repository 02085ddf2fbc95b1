using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Hop.Core;

/// <summary>The closed parse of a URL the user typed: http or https, a host, an optional port, and the surface behind it (path, query, fragment). Nothing else — redirects, other schemes, and user information are outside the model, which is what keeps the site-many axis honest and the toolbar free of credential display.</summary>
/// <param name="Suffix">RFC 3986 surface with percent-encoding canonicalized: every escaped byte uppercase, unescaped characters the legal ones only, so equal addresses have equal text everywhere.</param>
public sealed record WebAddress(string Scheme, string Host, int? Port, string Suffix)
{
    /// <summary>
    /// Decimal or hex labels. A name ending in one must be a strict dotted quad, so "1.2.3",
    /// "0x7f.0.0.1" and "a.123" are refused rather than left open to a numeric reading.
    /// </summary>
    private static readonly Regex NumericLabel = new(
        "^(?:[0-9]+|0[xX][0-9a-fA-F]+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Ipv4Like = new(@"^[0-9.]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex DecimalLabel = new(@"^[0-9]{1,3}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The bar's shown text for this address: scheme and host always, port exactly when explicit, suffix in its canonical encoding.</summary>
    public string Url => Scheme + "://" + Host + (Port is { } port ? ":" + port.ToString(CultureInfo.InvariantCulture) : "") + Suffix;

    /// <summary>Admits only shapes the browser accepts unambiguously: unknown schemes, backslashes and embedded userinfo all return null.</summary>
    public static WebAddress? Parse(string input)
    {
        // Checked on the whole input, so a space in the path also refuses it.
        if (input.Any(character => char.IsWhiteSpace(character) || char.IsControl(character) || character == '\\'))
        {
            return null;
        }

        var separator = input.IndexOf("://", StringComparison.Ordinal);
        // -1 means no scheme, and 0 means an empty scheme.
        if (separator <= 0)
        {
            return null;
        }

        var scheme = input[..separator].ToLowerInvariant();
        if (scheme is not ("http" or "https"))
        {
            return null;
        }

        var rest = input[(separator + 3)..];
        // '@' counts only inside the authority. "a.com/?to=x@y" still parses.
        if (rest.Length == 0 || rest.Contains('@') && HostPortion(rest).Contains('@'))
        {
            return null;
        }

        string hostText;
        var suffix = "";
        if (rest[0] == '[')
        {
            var end = rest.IndexOf(']');
            // Refuses "[]" and a missing ']' (IndexOf gives -1).
            if (end <= 1)
            {
                return null;
            }

            // hostText keeps its brackets. The suffix begins after ']' and may still start with
            // ":port".
            hostText = rest[..(end + 1)];
            suffix = rest[(end + 1)..];
        }
        else
        {
            var boundary = IndexOfSuffix(rest);
            hostText = boundary < 0 ? rest : rest[..boundary];
            suffix = boundary < 0 ? "" : rest[boundary..];
        }

        // '%' would admit percent-encoded hosts and IPv6 zone ids, neither of which is in the
        // model.
        if (hostText.Length == 0 || hostText.Contains('@') || hostText.Contains('%'))
        {
            return null;
        }

        int? port = null;
        if (hostText[0] == '[')
        {
            if (suffix.StartsWith(':'))
            {
                var after = suffix[1..];
                var boundary = IndexOfSuffix(after);
                var portText = boundary < 0 ? after : after[..boundary];
                suffix = boundary < 0 ? "" : after[boundary..];
                if (!TryPort(portText, out var value))
                {
                    return null;
                }

                port = value;
            }

            // Only a path, query or fragment may follow the brackets and port: "[::1]abc" is
            // refused.
            if (suffix.Length > 0 && IndexOfSuffix(suffix) != 0)
            {
                return null;
            }

            var literal = hostText[1..^1];
            if (!IPAddress.TryParse(literal, out var address) ||
                address.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return null;
            }

            // The literal's own text is kept, only lowercased. "[0:0::1]" and "[::1]" stay
            // distinct strings.
            hostText = "[" + literal.ToLowerInvariant() + "]";
        }
        else
        {
            // The last colon splits off the port: "a.com:80" keeps Port 80. An explicit default
            // port is stored, not dropped.
            var colon = hostText.LastIndexOf(':');
            if (colon >= 0)
            {
                var portText = hostText[(colon + 1)..];
                hostText = hostText[..colon];
                if (!TryPort(portText, out var value))
                {
                    return null;
                }

                port = value;
            }

            // Canonical lowercases, applies IDN and strips trailing dots, so "A.Com." becomes
            // "a.com".
            if (HostNames.Canonical(hostText) is not { } name)
            {
                return null;
            }

            var labels = name.Split('.');
            var tld = labels[^1];
            if (NumericLabel.IsMatch(tld) && !IsIpv4(name))
            {
                return null;
            }

            hostText = name;
        }

        return new WebAddress(scheme, hostText, port, EncodeSuffix(suffix));
    }

    /// <summary>Everything up to the first character that ends the authority, for userinfo detection: a bracketed host must not hide suffix text such as "@" in a query.</summary>
    private static string HostPortion(string rest)
    {
        // An unclosed bracket returns the whole rest, so any '@' in it is refused.
        if (rest.StartsWith('['))
        {
            var bracket = rest.IndexOf(']');
            return bracket < 0 ? rest : rest[..(bracket + 1)];
        }

        var boundary = IndexOfSuffix(rest);
        return boundary < 0 ? rest : rest[..boundary];
    }

    /// <summary>First path, query or fragment delimiter, or -1.</summary>
    private static int IndexOfSuffix(string value)
    {
        var positions = new[] { value.IndexOf('/'), value.IndexOf('?'), value.IndexOf('#') };
        var least = -1;
        foreach (var position in positions)
        {
            if (position >= 0 && (least < 0 || position < least))
            {
                least = position;
            }
        }

        return least;
    }

    private static bool TryPort(string text, out int port)
    {
        port = 0;
        // NumberStyles.None permits digits only: no sign or spaces. "080" reads as 80, and 0 or an
        // empty port is refused.
        return text.Length > 0 && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) &&
               port is >= 1 and <= 65535;
    }

    /// <summary>A dotted quad with decimal octets; every other numeric shape is refused.</summary>
    private static bool IsIpv4(string host)
    {
        if (!Ipv4Like.IsMatch(host))
        {
            return false;
        }

        var octets = host.Split('.');
        if (octets.Length != 4)
        {
            return false;
        }

        foreach (var octet in octets)
        {
            // A leading zero ("01") is refused so no octet reads as octal, and values above 255
            // are refused.
            if (!DecimalLabel.IsMatch(octet) || octet.Length > 1 && octet[0] == '0' ||
                int.Parse(octet, CultureInfo.InvariantCulture) > 255)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Uppercase-hex percent-encoding with unreserved and sub-delim characters passed through as typed: every escape upper-cased, every other non-ASCII or structural character escaped as UTF-8 bytes.</summary>
    private static string EncodeSuffix(string suffix)
    {
        if (suffix.Length == 0)
        {
            return "";
        }

        var builder = new StringBuilder(suffix.Length);
        for (var index = 0; index < suffix.Length; index++)
        {
            var character = suffix[index];
            // A valid escape has only its hex upper-cased: "%4a" becomes "%4A". A lone '%' or
            // "%zz" is escaped itself, becoming "%25".
            if (character == '%' && index + 2 < suffix.Length && IsHex(suffix[index + 1]) && IsHex(suffix[index + 2]))
            {
                builder.Append('%');
                builder.Append(char.ToUpperInvariant(suffix[index + 1]));
                builder.Append(char.ToUpperInvariant(suffix[index + 2]));
                index += 2;
            }
            else if (IsSuffixMark(character))
            {
                builder.Append(character);
            }
            else
            {
                // Escaped per UTF-8 byte of the whole rune: "é" becomes "%C3%A9", '"' becomes
                // "%22", and a surrogate pair such as an emoji gives its four bytes. A lone
                // surrogate decodes as U+FFFD.
                Rune.DecodeFromUtf16(suffix.AsSpan(index), out var rune, out var consumed);
                index += consumed - 1;
                foreach (var octet in Encoding.UTF8.GetBytes(rune.ToString()))
                {
                    builder.Append('%').Append(octet.ToString("X2", CultureInfo.InvariantCulture));
                }
            }
        }

        return builder.ToString();
    }

    private static bool IsHex(char character) =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    /// <summary>
    /// '%', '[' and ']' are absent, so they are always escaped. '#' passes through, so a fragment's
    /// delimiter stays as typed.
    /// </summary>
    private static bool IsSuffixMark(char character) => "!#$&'()*+,-./:;=?@_~".Contains(character) ||
                                                        char.IsAsciiLetterOrDigit(character);
}
