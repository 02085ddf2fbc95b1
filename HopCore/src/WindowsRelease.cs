/*
 * Picks the newest stable Windows installer from the GitHub releases JSON that is newer than the
 * running version and built for the given architecture.
 */
using System.Text;
namespace Hop.Core;
public sealed record WindowsRelease(
    Version Version,
    string Name,
    Uri Url,
    string? Digest)
{
    public const string Feed = "https://api.github.com/repos/obvarix-ux/hop/releases";
    /// <summary>
    /// Skips drafts, prereleases, tags not starting with "win-", unparsable versions, and versions
    /// not above both the current version and the best found so far. For example, "win-v1.2.0"
    /// parses as 1.2.0. A missing required property throws.
    /// </summary>
    public static WindowsRelease? Latest(System.Text.Json.JsonElement releases, Version current,
        string architecture)
    {
        WindowsRelease? latest = null;
        foreach (var release in releases.EnumerateArray())
        {
            var tag = release.GetProperty("tag_name").GetString() ?? "";
            if (release.GetProperty("draft").GetBoolean() || release.GetProperty("prerelease").GetBoolean()
                || !tag.StartsWith("win-", StringComparison.Ordinal)
                || !Version.TryParse(tag[4..].TrimStart('v'), out var remote)
                || remote <= (latest?.Version ?? current)) continue;
            // For example, version 1.2.0 on x64 expects "Hop-1.2.0-x64-setup.exe".
            var expectedName = $"Hop-{remote}-{architecture}-setup.exe";
            foreach (var asset in release.GetProperty("assets").EnumerateArray())
            {
                if (asset.GetProperty("name").GetString() != expectedName) continue;
                var expected = new Uri("https://github.com/obvarix-ux/hop/releases/download/"
                    + tag + "/" + expectedName);
                // The download URL must exactly equal the one built from the tag and name.
                if (asset.GetProperty("browser_download_url").GetString() != expected.AbsoluteUri) continue;
                // The digest is optional, and null when the asset has none.
                var digest = asset.TryGetProperty("digest", out var value) ? value.GetString() : null;
                latest = new(remote, expectedName, expected, digest);
                break;
            }
        }
        return latest;
    }
}
