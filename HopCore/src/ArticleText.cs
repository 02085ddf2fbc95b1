/*
 * Turns a page's JSON payload, possibly double-encoded as a JSON string, into an Article with a
 * trimmed title of at most 300 characters and text between MinChars and MaxChars, returning null
 * for anything else.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Hop.Core;

/// <summary>A page's reader-mode extraction, bounded and shape-checked.</summary>
public sealed record Article(string Title, string Text);

/// <summary>Article payload validation shared with tests and the MCP core path.</summary>
public static class ArticleText
{
    public const int MinChars = 80;
    public const int MaxChars = 20000;

    /// <summary>Bounds and shape-checks one page payload — a page handing over almost nothing must not get a reader-mode tab that is empty or lying.</summary>
    public static Article? ParsePayload(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload) || payload is "null" or "undefined")
        {
            return null;
        }

        // A payload such as "\"{...}\"" is a JSON string holding an object; Unwrap yields the
        // inner object text, and any other input passes through unchanged.
        var cleaned = Unwrap(payload.Trim());
        try
        {
            using var document = JsonDocument.Parse(cleaned);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Missing or non-string fields read as empty, so an absent text falls under MinChars
            // and yields null.
            var title = ReadString(document.RootElement, "title").Trim();
            var text = ReadString(document.RootElement, "text").Trim();
            if (title.Length > 300)
            {
                title = title[..300];
            }

            if (text.Length > MaxChars)
            {
                text = text[..MaxChars];
            }

            // Measured after trimming and truncation: 79 characters of text gives null, while
            // 25000 gives the first 20000.
            return text.Length < MinChars ? null : new Article(title, text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    [SuppressMessage("ReSharper", "EmptyGeneralCatchClause",
        Justification = "Malformed page output returns the original payload below")]
    private static string Unwrap(string payload)
    {
        if (!payload.StartsWith('"'))
        {
            return payload;
        }

        try
        {
            var inner = JsonSerializer.Deserialize<string>(payload);
            if (inner is not null && inner.TrimStart().StartsWith('{'))
            {
                return inner.Trim();
            }
        }
        catch (JsonException)
        {
        }

        // Falls back to the original quoted text, which the caller then refuses as malformed JSON
        // or a non-object root.
        return payload;
    }

    private static string ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
}
