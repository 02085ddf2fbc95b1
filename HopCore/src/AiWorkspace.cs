namespace Hop.Core;

/// <summary>The loopback MCP contract shared by the UI, its tests and connection docs.</summary>
public static class AiWorkspace
{
    /// <summary>IPv4 loopback is the exact bind address, so another Windows user cannot claim the port through the broader IPv6 wildcard reservation.</summary>
    public const string BindAddress = "127.0.0.1";

    /// <summary>Fixed because MCP clients persist server URLs; path and method decide which AI surface receives each request.</summary>
    public const int Port = 49372;

    public static string Endpoint => $"http://{BindAddress}:{Port}/mcp";

    /// <summary>
    /// The first branch matches a word between '_' or '-' separators anywhere in the name:
    /// "access_token" and "x-auth-code" match, but "keyboard" does not. The second branch matches
    /// whole names only.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SecretParameter = new(
        @"(?:^|[_-])(?:token|code|key|signature|credential|password|cookie|session|auth|secret|csrf|xsrf)(?:$|[_-])|^(?:apikey|accesskey|accesstoken|idtoken|refreshtoken|authtoken|bearertoken|csrftoken|xsrftoken|authorization|oauth[_-]?verifier|samlrequest|samlresponse|verificationcode|sessionid|sig|jwt)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>The user's page without credentials: user information, fragment and credential-bearing query parameters leave the address.</summary>
    public static string PageAddress(string address)
    {
        // Unparsable or non-http(s) input gives "", not the input text.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return "";
        }

        // Names are unescaped before matching, so "api%5Fkey" is caught like "api_key". Empty
        // pairs drop out: "?q=1&&api_key=x" becomes "q=1".
        var query = string.Join("&", uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !SecretParameter.IsMatch(Uri.UnescapeDataString(part.Split('=', 2)[0]))));
        return new UriBuilder(uri) { UserName = "", Password = "", Fragment = "", Query = query }.Uri.AbsoluteUri;
    }
}
