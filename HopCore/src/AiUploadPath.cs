/*
 * Decides whether a path may be uploaded: IsAllowed is a pure text check on a drive-letter path
 * and its segments, and CheckFile runs it on the raw and then the fully resolved path before
 * asking the file system about drive type, existence and links, returning the resolved path.
 */
using System.Text.RegularExpressions;

namespace Hop.Core;

/// <summary>Keeps MCP file uploads away from protected and cross-device paths.</summary>
public static partial class AiUploadPath
{
    [GeneratedRegex(@"^[a-zA-Z]:[\\/]")]
    private static partial Regex DrivePath();

    /// <summary>
    /// Matches short-name segments such as "PROGRA~1" or "FOO~2.TXT", which could otherwise name a
    /// protected folder under a different spelling.
    /// </summary>
    [GeneratedRegex(@"~[0-9]+(?:\.|$)")]
    private static partial Regex ShortName();

    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ssh",
        ".gnupg",
        ".aws",
        ".netrc",
        ".azure",
        ".kube",
        ".claude",
        ".claude.json",
        ".codex",
        ".cursor",
        ".gemini",
        ".grok",
        ".codebuddy",
        ".codebuddy.json",
        ".workbuddy",
        ".qwen",
        ".kimi",
        ".kimi-code",
        ".qoder",
        ".codeium",
        ".hop-ai-backups",
        "opencode",
        "AppData",
        "Credentials",
        "Keychains",
        "Login Data",
        "Login Data For Account",
        "Local State",
        "Web Data",
        "Cookies",
        "logins.json",
        "key4.db",
        "cert9.db",
        "id_rsa",
        "id_dsa",
        "id_ecdsa",
        "id_ed25519",
        "System Volume Information",
    };

    public static bool IsAllowed(string path)
    {
        if (!DrivePath().IsMatch(path))
        {
            return false;
        }

        // Segments start after the three-character root; an empty segment rejects doubled or
        // trailing separators and also a bare "C:\", and a protected name anywhere in the path,
        // compared ignoring case, rejects the whole path.
        return path[3..].Split('\\', '/').All(part =>
            part.Length > 0 &&
            part == part.Trim() &&
            !part.EndsWith('.') &&
            !part.Any(c => char.IsControl(c) || ":*?<>|\"".Contains(c)) &&
            !ShortName().IsMatch(part) &&
            !ProtectedNames.Contains(part));
    }

    /// <summary>Accepts only ordinary disk files; UNC and raw devices must not become process logs or cloud fingerprints.</summary>
    public static string CheckFile(string path)
    {
        if (!IsAllowed(path))
        {
            throw new ArgumentException("Upload requires an existing local file outside protected paths");
        }

        // Resolving only after the raw check means only drive-letter text reaches GetFullPath, and
        // the resolved form is checked again.
        var full = Path.GetFullPath(path);
        if (!IsAllowed(full) || new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network ||
            !File.Exists(full))
        {
            throw new ArgumentException("Upload requires an existing local file outside protected paths");
        }

        // Walks from the file up to the drive root, where GetDirectoryName returns null and ends
        // the loop, rejecting any level marked as a reparse point.
        for (string? item = full; item is not null; item = Path.GetDirectoryName(item))
        {
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
            {
                throw new ArgumentException("Upload cannot use a link or redirected folder");
            }
        }

        return full;
    }
}
