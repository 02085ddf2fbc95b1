using System.Globalization;

namespace Hop.Core;

/// <summary>Canonical DNS names for the identity boundary; every comparison takes this form, never a raw string.</summary>
public static class HostNames
{
    /// <summary>Lowercase ASCII, xn-- labels for IDN, no trailing dot. Null when the name is not one.</summary>
    public static string? Canonical(string value)
    {
        // All trailing dots go ("a.com.." becomes "a.com"). Leading dots and empty labels are
        // caught below.
        var text = value.Trim().TrimEnd('.');
        if (text.Length == 0)
        {
            return null;
        }

        string host;
        // Pure ASCII skips IdnMapping. The length and hyphen rules below are then the only label
        // checks for it.
        if (text.All(IsAsciiDns))
        {
            host = text.ToLowerInvariant();
        }
        else
        {
            try
            {
                // UseStd3AsciiRules makes invalid names throw ArgumentException, which maps to
                // null.
                host = Idn.GetAscii(text).ToLowerInvariant().TrimEnd('.');
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        // 253 is the DNS name limit and 63 the label limit, both counted on the ASCII form.
        if (host.Length is < 1 or > 253 || host.StartsWith('.') || host.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        foreach (var label in host.Split('.'))
        {
            if (label.Length is < 1 or > 63 || label.StartsWith('-') || label.EndsWith('-'))
            {
                return null;
            }
        }

        return host;
    }

    private static readonly IdnMapping Idn = new() { UseStd3AsciiRules = true };

    private static bool IsAsciiDns(char character) =>
        character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '.';
}
