namespace Hop.Core;

/// <summary>
/// A starred page. AddedAt is Unix milliseconds.
/// </summary>
public sealed class Bookmark
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public long AddedAt { get; set; }
}
