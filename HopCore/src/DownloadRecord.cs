namespace Hop.Core;

/// <summary>
/// One download. State is "running", "complete" or "failed"; StartedAt is Unix milliseconds. The
/// property names are also list_downloads tool output.
/// </summary>
public sealed class DownloadRecord
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Path { get; set; } = "";
    public string State { get; set; } = "running";
    public long StartedAt { get; set; }
    public bool FromPrivateWindow { get; set; }
}
