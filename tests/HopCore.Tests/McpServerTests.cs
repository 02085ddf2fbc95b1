/*
 * Tests McpProtocol directly and through LoopbackMcpHost over HTTP. Protocol builds a protocol
 * whose approval rejects a client named "Declined" and whose tool runner returns fixed image text
 * for screenshot, throws for open_url and answers "ok" otherwise, so every response shape is
 * predictable. Rpc and Initialize build JSON-RPC request bodies, Body parses a dispatch reply, and
 * Send issues a GET when the body is null or a POST otherwise to the host's /mcp path, with
 * optional header edits. The dispatch test covers approval, argument checks, tool errors, image
 * results and worker scoping, while the host tests cover session headers and the requests answered
 * with 400, 401 or 403.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

public class McpServerTests
{
    // Joined as App.StartAiServices joins them: approval first, then each tool call.
    private static McpProtocol Protocol() => new(
        (client, _) => Task.FromResult(client.Name != "Declined"),
        (_, name, _, _) => name switch
        {
            "screenshot" => Task.FromResult("AAAA"),
            "open_url" => throw new InvalidOperationException("No visible window"),
            _ => Task.FromResult("ok"),
        });

    /// <summary>
    /// Serializes a JSON-RPC 2.0 request with id 1; a null argument still writes "params": null.
    /// </summary>
    private static string Rpc(string method, object? parameters = null) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = parameters });

    private static string Initialize(string name = "Test") => Rpc("initialize", new { clientInfo = new { name } });

    private static JsonNode Body(McpDispatch dispatch) => JsonNode.Parse(dispatch.Body)!;

    [Fact]
    public async Task DispatchAppliesApprovalWorkerScopeArgumentsAndToolResults()
    {
        var protocol = Protocol();
        // The declined client gets error -32001 instead of a session.
        Assert.Equal(-32001, (int)Body(await protocol.Dispatch(Initialize("Declined")))["error"]!["code"]!);
        // The session from an admitted initialize is passed to every later dispatch in this test.
        var session = (await protocol.Dispatch(Initialize())).Session;
        Task<McpDispatch> Call(object arguments, string tool = "open_url") =>
            protocol.Dispatch(Rpc("tools/call", new { name = tool, arguments }), session);
        // An unknown argument ("stray") and a wrong type (a number for url) are both rejected as
        // -32602 invalid params.
        Assert.Equal(-32602, (int)Body(await Call(new { url = "https://a.test", stray = "x" }))["error"]!["code"]!);
        Assert.Equal(-32602, (int)Body(await Call(new { url = 5 }))["error"]!["code"]!);
        // A tool that throws yields an ordinary result with isError true and the exception message
        // as text, not a JSON-RPC error.
        var failed = Body(await Call(new { url = "https://a.test" }))["result"]!;
        Assert.True((bool)failed["isError"]!);
        Assert.Equal("No visible window", (string)failed["content"]![0]!["text"]!);
        // The screenshot tool's string comes back as an image content item carrying that string as
        // its data.
        var image = Body(await Call(new { }, "screenshot"))["result"]!["content"]![0]!;
        Assert.Equal(("image", "AAAA"), ((string)image["type"]!, (string)image["data"]!));

        // A worker session lists and calls only the tools it was registered with.
        var worker = protocol.RegisterWorker(["job_pending_replies"]);
        // With the worker key, even the client name the approval rejects gets a session, as the
        // tools/list result below shows.
        var workerSession = (await protocol.Dispatch(Initialize("Declined"), workerKey: worker)).Session;
        var tools = Body(await protocol.Dispatch(Rpc("tools/list"), workerSession, workerKey: worker))["result"]!["tools"]!.AsArray();
        Assert.Equal(["job_pending_replies"], tools.Select(t => (string)t!["name"]!));
        // A tool outside the worker's list is refused with -32602, although the main session could
        // call it.
        var refused = await protocol.Dispatch(Rpc("tools/call", new { name = "open_url", arguments = new { url = "https://a.test" } }), workerSession, workerKey: worker);
        Assert.Equal(-32602, (int)Body(refused)["error"]!["code"]!);
    }

    private static async Task<HttpResponseMessage> Send(HttpClient http, int port, string? body, Action<HttpRequestMessage>? edit = null)
    {
        // A null body means a GET with no content; otherwise the body is POSTed as UTF-8 JSON.
        var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{port}/mcp");
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        edit?.Invoke(request);
        return await http.SendAsync(request);
    }

    [Fact]
    public async Task LoopbackHostIssuesSessionsAndListsTools()
    {
        // Port 0 lets the system choose a free port, and host.Port reports the port actually
        // bound.
        using var host = new LoopbackMcpHost(0);
        host.Start(Protocol());
        Assert.True(host.IsListening);
        using var http = new HttpClient();
        var initialized = await Send(http, host.Port, Initialize());
        // The session arrives in the Mcp-Session-Id header, and the client key must parse as a
        // hyphenated GUID ("D" format).
        var session = initialized.Headers.GetValues("Mcp-Session-Id").Single();
        Assert.True(Guid.TryParseExact(initialized.Headers.GetValues("Hop-Client-Key").Single(), "D", out _));
        var listed = await Send(http, host.Port, Rpc("tools/list"), r => r.Headers.Add("Mcp-Session-Id", session));
        var tools = JsonNode.Parse(await listed.Content.ReadAsStringAsync())!["result"]!["tools"]!.AsArray();
        // The listed tools match McpProtocol.Tools by name and in the same order.
        Assert.Equal(McpProtocol.Tools.Select(t => t.Name), tools.Select(t => (string)t!["name"]!));
        // A tools/list request with no session header is answered with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(http, host.Port, Rpc("tools/list"))).StatusCode);
    }

    [Fact]
    public async Task LoopbackHostRefusesBrowsersRebindingAndWrongBearer()
    {
        // The second argument is the bearer token this host requires.
        using var host = new LoopbackMcpHost(0, "s3cret");
        host.Start(Protocol());
        using var http = new HttpClient();
        var port = host.Port;
        // A Host header naming another host, any Sec-Fetch-Site header, or a non-loopback Origin
        // each get 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(http, port, null, r => r.Headers.Host = $"evil.test:{port}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(http, port, null, r => r.Headers.Add("Sec-Fetch-Site", "same-origin"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(http, port, null, r => r.Headers.Add("Origin", "https://evil.test"))).StatusCode);
        // A wrong bearer gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(http, port, null, r => r.Headers.Add("Authorization", "Bearer wrong"))).StatusCode);
        // The right bearer together with a localhost Origin on another port gets 200, so a
        // loopback Origin is accepted.
        Assert.Equal(HttpStatusCode.OK, (await Send(http, port, null, r => { r.Headers.Add("Authorization", "Bearer s3cret"); r.Headers.Add("Origin", "http://localhost:3000"); })).StatusCode);
    }
}
