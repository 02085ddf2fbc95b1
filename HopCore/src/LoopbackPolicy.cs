/*
 * Validates loopback requests: Allows needs both a loopback Host header carrying the expected port
 * or none, and an absent or loopback Origin, while AcceptsBearer passes requests without an
 * Authorization header and otherwise needs a "Bearer " prefix followed by the configured secret,
 * compared in fixed time.
 */
using System.Security.Cryptography;

namespace Hop.Core;

/// <summary>Strict browser-boundary checks for the default keyless loopback MCP.</summary>
public static class LoopbackPolicy
{
    /// <summary>Rejects DNS-rebound names and untrusted browser origins while leaving ordinary localhost API tools unchanged.</summary>
    public static bool Allows(string? hostHeader, string? originHeader, int port) =>
        IsLoopbackHost(hostHeader, port) && IsAllowedOrigin(originHeader);

    /// <summary>Keeps non-browser MCP clients compatible while giving Hop-assisted browser/OpenCode tools a timing-safe shared secret.</summary>
    public static bool AcceptsBearer(string? authorization, string? configured) =>
        authorization is null ||
        configured?.Length > 0 && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
        CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(authorization[7..]), System.Text.Encoding.UTF8.GetBytes(configured));

    public static bool IsLoopbackHost(string? hostHeader, int port)
    {
        if (string.IsNullOrWhiteSpace(hostHeader))
        {
            return false;
        }

        var value = hostHeader.Trim();
        string host;
        string? hostPort = null;
        // Bracketed form: "[::1]:49372" gives host "::1" and port "49372"; "[]" or a missing
        // closing bracket leaves end at most 1 and fails.
        if (value.StartsWith('['))
        {
            var end = value.IndexOf(']');
            if (end <= 1)
            {
                return false;
            }

            host = value[1..end];
            if (end + 1 < value.Length)
            {
                if (value[end + 1] != ':')
                {
                    return false;
                }

                // "[::1]:" leaves an empty port text, which never equals the port and fails below.
                hostPort = value[(end + 2)..];
            }
        }
        else
        {
            var colon = value.LastIndexOf(':');
            // Only a single colon splits host and port, so a bare "::1" stays whole and matches
            // below.
            if (colon > 0 && value.IndexOf(':') == colon)
            {
                host = value[..colon];
                hostPort = value[(colon + 1)..];
            }
            else
            {
                host = value;
            }
        }

        // Compared as exact text: with port 49372, "localhost:80" and "localhost:049372" fail,
        // while "localhost" alone passes.
        if (hostPort is not null &&
            hostPort != port.ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            return false;
        }

        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" ||
               host == "::1";
    }

    public static bool IsAllowedOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return true;
        }

        // An opaque origin is not a loopback page.
        if (origin.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        // IdnHost gives an IPv6 host without brackets; the origin's port is not compared.
        var host = uri.IdnHost;
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "::1";
    }
}
