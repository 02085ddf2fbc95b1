/*
 * Checks WeChat pairing, receiving and sending through WeChatConnection, command classification in
 * WeChatTasks.Classify, and WeComNotifications' webhook key parsing, message cutting and
 * per-minute limit. The Answer handler records each request with its parsed JSON body and replies
 * with an object chosen from the request path, so tests can both steer the replies and inspect
 * what was sent.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

public class WeChatTests
{
    // Stands in for the iLink and WeCom servers: every request is answered from its own path and
    // body, so no test reaches a weixin.qq.com host.
    private sealed class Answer(Func<string, JsonObject?, object> reply) : HttpMessageHandler
    {
        /// <summary>
        /// Requests are kept in arrival order, so tests read the latest one with ^1.
        /// </summary>
        public readonly List<(HttpRequestMessage Request, JsonObject? Body)> Seen = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The body is null when the request has no content or its JSON is not an object.
            var body = request.Content == null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(token)) as JsonObject;
            Seen.Add((request, body));
            // Default serializer options keep the anonymous property names as written, which is
            // why replies spell out the server's snake_case names.
            var json = System.Text.Json.JsonSerializer.Serialize(reply(request.RequestUri!.PathAndQuery, body));
            return new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    private static async Task<(WeChatBinding?, string?, List<string>)> Pair(params string[] statuses)
    {
        // Each poll after the QR request takes the next queued status; "confirmed" returns the
        // full token, owner, bot and base URL payload.
        var polls = new Queue<string>(statuses);
        var connection = new WeChatConnection(new HttpClient(new Answer((path, _) => path.Contains("get_bot_qrcode")
            ? new { qrcode = "code-1", qrcode_img_content = "https://qr.test/code-1" }
            : polls.Dequeue() is not "confirmed" and var status ? new { status }
            : new { status = "confirmed", bot_token = "token-1", ilink_user_id = "owner@im.wechat", ilink_bot_id = "bot@im.bot", baseurl = "https://ilinkai.weixin.qq.com" })));
        string? shown = null;
        var reported = new List<string>();
        // The QR callback captures the link it is shown, and progress messages are collected
        // through reported.Add.
        var binding = await connection.Pair(qr => { shown = qr; return Task.CompletedTask; }, reported.Add, CancellationToken.None);
        return (binding, shown, reported);
    }

    [Fact]
    public async Task PairingShowsTheCodeReportsTheScanAndEndsOnExpiry()
    {
        var (binding, shown, reported) = await Pair("wait", "scaned", "confirmed");
        Assert.Equal("https://qr.test/code-1", shown);
        // Of the three statuses, only "scaned" produces a report.
        Assert.Equal(["WeChatConfirm"], reported);
        // A fresh binding starts with an empty cursor and no reply context until a message
        // arrives.
        Assert.Equal(("token-1", "owner@im.wechat", "bot@im.bot", ""), (binding!.Token, binding.Owner, binding.Bot, binding.Cursor));
        Assert.Null(binding.Context);

        await Assert.ThrowsAsync<InvalidOperationException>(() => Pair("expired"));
    }

    /// <summary>
    /// Builds one incoming text message in the server's JSON shape, with its context token derived
    /// from its id so a test can tell which message set the context.
    /// </summary>
    private static object Message(string from, long created, string id, string text, string? group = null) => new
    {
        from_user_id = from, to_user_id = "bot", group_id = group, message_type = 1, create_time_ms = created,
        context_token = "ctx-" + id, message_id = id, item_list = new[] { new { type = 1, text_item = new { text } } },
    };

    [Fact]
    public async Task ReceiveKeepsOnlyTheOwnersNewDirectTextAndSendRepliesInItsContext()
    {
        // Only the first message should survive: the others come from a stranger, come from a
        // group, are older than the 1000 stored in the binding, or repeat id 1.
        object[] batch = [Message("owner", 2000, "1", "stop"), Message("stranger", 2000, "2", "hi"), Message("owner", 2000, "3", "hi", "group"),
            Message("owner", 500, "4", "before pairing"), Message("owner", 2000, "1", "stop")];
        // Toggling this decides whether the update reply carries a new cursor.
        var cursor = true;
        var handler = new Answer((path, _) => path.EndsWith("getupdates")
            ? cursor ? new { get_updates_buf = "c1", msgs = batch } : new { msgs = batch }
            : new { ret = 0 });
        var connection = new WeChatConnection(new HttpClient(handler));
        var paired = new WeChatBinding(new Uri("https://ilinkai.weixin.qq.com/"), "token-1", "owner", "bot", 1000, "c0");
        // Sending is refused while the binding has no context token.
        await Assert.ThrowsAsync<ArgumentException>(() => connection.Send(paired, "no context yet", CancellationToken.None));

        var first = await connection.Receive(paired, CancellationToken.None);
        Assert.Equal([new WeChatMessage("message:1", "ctx-1", "stop")], first.Messages);
        // The kept message advances the cursor to c1 and supplies the reply context.
        Assert.Equal(("c1", "ctx-1"), (first.Binding.Cursor, first.Binding.Context));
        // The same batch again, with no new cursor: nothing new, and the binding is unchanged.
        cursor = false;
        var second = await connection.Receive(first.Binding, CancellationToken.None);
        Assert.Empty(second.Messages);
        Assert.Equal(first.Binding, second.Binding);
        // The second poll sent the stored cursor c1 back to the server.
        Assert.Equal("c1", (string?)handler.Seen[^1].Body!["get_updates_buf"]);

        await connection.Send(second.Binding, "done", CancellationToken.None);
        var (request, sent) = handler.Seen[^1];
        // The bot token goes out as a Bearer credential, and the reply is addressed to the owner
        // in the stored context.
        Assert.Equal(("Bearer", "token-1"), (request.Headers.Authorization!.Scheme, request.Headers.Authorization.Parameter));
        Assert.Equal(("owner", "ctx-1", "done"), ((string?)sent!["msg"]!["to_user_id"], (string?)sent["msg"]!["context_token"], (string?)sent["msg"]!["item_list"]![0]!["text_item"]!["text"]));
    }

    [Fact]
    public void ClassifyReadsCommandsInEitherLanguage()
    {
        (string, WeChatCommand)[] cases = [(" ", WeChatCommand.Empty), (new string('a', 3001), WeChatCommand.TooLong), ("STOP！", WeChatCommand.Stop),
            ("今天投了几家公司？", WeChatCommand.ApplicationsToday), ("Who replied today?", WeChatCommand.RepliesToday), ("find flights to Osaka", WeChatCommand.Task)];
        foreach (var (text, command) in cases) Assert.Equal(command, WeChatTasks.Classify(text));
    }

    [Fact]
    public async Task WeComTakesTheWebhookKeyAndSendsTwentyCutMessagesAMinute()
    {
        // The URL is trimmed and its scheme matched without regard to case. A key with any extra
        // query text, or one on another host, gives null.
        Assert.Equal("ab-1_X", WeComNotifications.KeyFromUrl(" HTTPS://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=ab-1_X "));
        Assert.Null(WeComNotifications.KeyFromUrl("https://qyapi.weixin.qq.com/cgi-bin/webhook/send?key=a&b"));
        Assert.Null(WeComNotifications.KeyFromUrl("https://example.test/send?key=ab"));

        var handler = new Answer((_, _) => new { errcode = 0 });
        var wecom = new WeComNotifications(new HttpClient(handler));
        // The 700 characters take 2100 bytes in UTF-8, so the cut is made by byte length rather
        // than by character count.
        await wecom.Send("ab", new string('字', 700));
        // 682 three-byte characters fill 2046 bytes; a 683rd would pass 2048.
        Assert.Equal(682, ((string?)handler.Seen[0].Body!["text"]!["content"])!.Length);
        // Nineteen more sends make twenty in the minute. The twenty-first is refused before any
        // request, which is why Seen stays at 20.
        for (var i = 1; i < 20; i++) await wecom.Send("ab", "ping");
        await Assert.ThrowsAsync<InvalidOperationException>(() => wecom.Send("ab", "ping"));
        Assert.Equal(20, handler.Seen.Count);
    }
}
