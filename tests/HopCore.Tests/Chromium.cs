/*
 * Starts a local HTTP listener that serves one HTML string, launches headless Chromium with a
 * throwaway profile, connects to its first page target over the DevTools WebSocket and navigates
 * that page to the listener. A background receive loop matches replies to pending requests by id
 * and watches for load and context-clearing events. SendAsync registers a waiter, then sends under
 * a lock. CallAsync runs functions in a cached isolated world, EvaluateAsync runs in the page's
 * default context, and both return values as JSON; instances come only from OpenAsync and are torn
 * down by DisposeAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

/// <summary>
/// Headless Chromium on one page served from 127.0.0.1, driven over the DevTools protocol the way
/// the window drives WebView2: page functions run in the isolated world "Hop.Agent".
/// </summary>
internal sealed class ChromiumPage : IAsyncDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _profile = Directory.CreateTempSubdirectory("hop-chromium-").FullName;
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Waiters for in-flight commands, keyed by request id; ReceiveAsync removes each one as its
    /// reply arrives.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// ClientWebSocket allows only one send at a time, so concurrent SendAsync calls queue here.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    private Process? _browser;
    private TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextId;
    /// <summary>
    /// Cached isolated-world context id; null means the next WorldAsync call creates a new one.
    /// </summary>
    private int? _context;
    private string _frame = "";

    public string Url { get; private set; } = "";

    public static string Asset(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", name));

    public static async Task<ChromiumPage> OpenAsync(string html)
    {
        var page = new ChromiumPage();
        // A failed start still kills the browser and deletes the profile before the error
        // propagates.
        try { await page.StartAsync(html); }
        catch { await page.DisposeAsync(); throw; }
        return page;
    }

    private async Task StartAsync(string html)
    {
        // A port the system handed out a moment ago is free for the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(Url);
        _server.Start();
        // Not awaited: it serves until the listener is stopped during disposal.
        _ = ServeAsync(Encoding.UTF8.GetBytes(html));

        var start = new ProcessStartInfo("/usr/bin/chromium") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--user-data-dir=" + _profile, "--remote-debugging-port=0", "about:blank" }) start.ArgumentList.Add(arg);
        _browser = Process.Start(start)!;
        // The redirected streams are read and discarded so Chromium never blocks on a full output
        // pipe.
        _browser.ErrorDataReceived += (_, _) => { };
        _browser.OutputDataReceived += (_, _) => { };
        _browser.BeginErrorReadLine();
        _browser.BeginOutputReadLine();

        // Chromium writes the port it chose on the first line of DevToolsActivePort.
        var portFile = Path.Combine(_profile, "DevToolsActivePort");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string[] lines = [];
        // Waits for both lines with a non-empty first one, since the file can exist half-written;
        // a read that throws IOException is retried on the next pass.
        while (lines.Length < 2 || lines[0].Length == 0)
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Chromium did not start.");
            await Task.Delay(100);
            try { lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : []; } catch (IOException) { }
        }
        using var http = new HttpClient();
        var targets = JsonNode.Parse(await http.GetStringAsync($"http://127.0.0.1:{lines[0]}/json/list"))!.AsArray();
        var target = targets.First(t => (string?)t!["type"] == "page")!;
        await _socket.ConnectAsync(new Uri((string)target["webSocketDebuggerUrl"]!), CancellationToken.None);
        // The receive loop starts before any command is sent, so no reply is missed.
        _ = ReceiveAsync();

        await SendAsync("Page.enable");
        await SendAsync("Runtime.enable");
        // A fresh source here means only load events that arrive from this point on can end the
        // wait for the served page.
        _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // WorldAsync later needs this frame id to create the isolated world.
        _frame = (string)(await SendAsync("Page.navigate", new { url = Url }))["frameId"]!;
        await _loaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    private async Task ServeAsync(byte[] html)
    {
        while (_server.IsListening)
        {
            HttpListenerContext request;
            try { request = await _server.GetContextAsync(); } catch { return; }
            var response = request.Response;
            if (request.Request.Url!.AbsolutePath == "/")
            {
                response.ContentType = "text/html; charset=utf-8";
                await response.OutputStream.WriteAsync(html);
            }
            else response.StatusCode = 404;
            response.Close();
        }
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var part = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) break;
                // Fragments build up until EndOfMessage; the stream is then parsed as one JSON
                // object and emptied.
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                var node = JsonNode.Parse(message.ToArray())!.AsObject();
                message.SetLength(0);
                // Messages with an id are replies; those without one are events.
                if (node["id"] is { } id && _pending.TryRemove((int)id, out var waiter)) waiter.TrySetResult(node);
                else if ((string?)node["method"] == "Page.loadEventFired") _loaded.TrySetResult();
                // A navigation drops the isolated world, so the next call makes a new one.
                else if ((string?)node["method"] == "Runtime.executionContextsCleared") _context = null;
            }
        }
        catch (Exception) { }
        // Once the socket closes or fails, each waiter still pending fails instead of hanging
        // until its timeout.
        foreach (var waiter in _pending.Values) waiter.TrySetException(new InvalidOperationException("DevTools closed."));
    }

    public async Task<JsonNode> SendAsync(string method, object? @params = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var waiter = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so even a very fast reply finds it.
        _pending[id] = waiter;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = @params ?? new { } });
        await _sending.WaitAsync();
        try { await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sending.Release(); }
        // A reply slower than 60 seconds surfaces as a TimeoutException; a protocol error becomes
        // an InvalidOperationException that names the method.
        var reply = await waiter.Task.WaitAsync(TimeSpan.FromSeconds(60));
        if (reply["error"] is { } error) throw new InvalidOperationException($"{method}: {error.ToJsonString()}");
        return reply["result"]!;
    }

    /// <summary>
    /// Reuses the cached context; after a navigation clears it, a new "Hop.Agent" world is created
    /// in the saved frame.
    /// </summary>
    public async Task<int> WorldAsync() =>
        _context ??= (int)(await SendAsync("Page.createIsolatedWorld", new { frameId = _frame, worldName = "Hop.Agent" }))["executionContextId"]!;

    public async Task<JsonNode?> CallAsync(string functionDeclaration, params object?[] args)
    {
        // Each argument becomes a CallArgument of the form {value}, so only JSON-serializable
        // values pass; returnByValue and awaitPromise return the settled result as JSON.
        var result = await SendAsync("Runtime.callFunctionOn", new
        {
            executionContextId = await WorldAsync(), functionDeclaration, returnByValue = true, awaitPromise = true,
            arguments = args.Select(value => new { value }).ToArray(),
        });
        return Checked(result);
    }

    /// <summary>
    /// Without a context id the expression runs in the page's main world, not in the isolated one.
    /// </summary>
    public async Task<JsonNode?> EvaluateAsync(string expression) =>
        Checked(await SendAsync("Runtime.evaluate", new { expression, returnByValue = true, awaitPromise = true }));

    /// <summary>
    /// A thrown script error becomes an exception; otherwise the value is cloned out of the reply,
    /// and undefined gives null.
    /// </summary>
    private static JsonNode? Checked(JsonNode result) => result["exceptionDetails"] is { } failure
        ? throw new InvalidOperationException(failure.ToJsonString())
        : result["result"]?["value"]?.DeepClone();

    public async ValueTask DisposeAsync()
    {
        // Aborting first ends the receive loop and fails pending waiters; the browser and its
        // child processes are killed before the profile they use is deleted, and cleanup errors
        // are ignored.
        try { _socket.Abort(); } catch (Exception) { }
        if (_browser is { HasExited: false }) { _browser.Kill(true); await _browser.WaitForExitAsync(); }
        _browser?.Dispose();
        // Stopping the listener makes the pending GetContextAsync throw, which ends ServeAsync.
        if (_server.IsListening) _server.Stop();
        _server.Close();
        try { Directory.Delete(_profile, true); } catch (Exception) { }
    }
}
