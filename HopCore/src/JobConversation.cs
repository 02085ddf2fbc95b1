using System.Text.RegularExpressions;

namespace Hop.Core;

/// <summary>
/// One recruiter thread: a BOSS直聘 geek chat or a LinkedIn messaging thread, and the text rules
/// for what may be answered automatically.
/// </summary>
public sealed partial class JobConversation
{
    public Uri Address { get; }
    // "boss" or "linkedin", the keys of the page script's site table.
    public string Platform { get; }
    // Platform plus thread id, so tracking parameters, fragments and host aliases never make a
    // different thread.
    public string Identity { get; }

    JobConversation(Uri address, string platform, string thread)
    {
        Address = address;
        Platform = platform;
        Identity = platform + ":" + thread;
    }

    /// <summary>
    /// Only https links on zhipin.com's /web/geek/chat (the thread is its id parameter) or
    /// linkedin.com's /messaging/thread/{id}; anything else gives null.
    /// </summary>
    public static JobConversation? Parse(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "https") return null;
        var host = uri.IdnHost.ToLowerInvariant();
        var path = uri.AbsolutePath.TrimEnd('/');
        if ((host == "zhipin.com" || host.EndsWith(".zhipin.com")) && path.Equals("/web/geek/chat", StringComparison.OrdinalIgnoreCase))
            return new(uri, "boss", System.Web.HttpUtility.ParseQueryString(uri.Query)["id"] ?? "");
        var thread = ThreadPath().Match(path);
        return (host == "linkedin.com" || host.EndsWith(".linkedin.com")) && thread.Success
            ? new(uri, "linkedin", thread.Groups[1].Value) : null;
    }

    public string MessageKey(string messageId, string kind) => $"{Identity}|{kind}|{messageId}";

    public static bool RequestsResume(string message) => Resume().IsMatch(message);

    // Contact requests and private data need the person; the reply rules could not answer them.
    public static bool NeedsReview(string message) => HasPrivateData(message) || Link().IsMatch(message) || Contact().IsMatch(message);

    /// <summary>
    /// A draft goes out only when it is non-blank, at most 1000 characters, and carries no link,
    /// contact channel or private data.
    /// </summary>
    public static bool IsReply(string? reply) => !string.IsNullOrWhiteSpace(reply) && reply.Length <= 1000 && !NeedsReview(reply);

    // E-mail addresses, runs of seven or more digits (phone, ID or account numbers) and grouped
    // phone numbers; a salary range such as 15000-25000 is none of these.
    public static bool HasPrivateData(string text) => Private().IsMatch(text);

    [GeneratedRegex(@"^/messaging/thread/([^/]+)$", RegexOptions.IgnoreCase)]
    private static partial Regex ThreadPath();
    // Latin words are bounded by lookarounds, since \b finds no edge next to Chinese text. The
    // unaccented "resume" is also the verb ("we will resume interviews"), so it counts only after a
    // determiner or a request verb.
    [GeneratedRegex(@"简历|履历|(?<![a-z])(?:cv|résum[eé]s?|resumés?|(?:your|my|the|a|an|updated|latest|send|share)\s+resumes?)(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex Resume();
    [GeneratedRegex(@"https?://|www\.|[a-z0-9-]+\.(?:com|cn|net|org|io|me)(?![a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex Link();
    [GeneratedRegex(@"微信|电话|手机|邮箱|联系方式|(?<![a-z])(?:vx|qq)(?![a-z])|wechat|whatsapp|telegram|phone|e-?mail", RegexOptions.IgnoreCase)]
    private static partial Regex Contact();
    [GeneratedRegex(@"[\w.+-]+@[\w-]+\.[\w.-]+|\d{7,}|\d{3,4}[\s-]\d{3,4}[\s-]\d{4}")]
    private static partial Regex Private();
}
