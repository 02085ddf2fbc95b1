namespace Hop.Core;

/// <summary>
/// A paired iLink bot. Context stays null until the owner's first accepted message; RecentIds keeps
/// the newest message ids for deduplication.
/// </summary>
public sealed record WeChatBinding(Uri BaseUrl, string Token, string Owner, string Bot, long PairedAt, string Cursor,
    string? Context = null, string[]? RecentIds = null);

public sealed record WeChatMessage(string Id, string Context, string Text);

public sealed record WeChatUpdates(WeChatBinding Binding, IReadOnlyList<WeChatMessage> Messages);
