/*
 * Runs a minimal HTTP/1.1 server on the loopback address that passes MCP requests to an
 * McpProtocol. Start binds the listener once under a lock and launches a background accept loop.
 * Each accepted connection is served on its own task, which reads one request, applies the
 * loopback, origin, bearer, path, method and media-type checks in that order, and writes one
 * response before the connection closes. Dispose cancels the shared token and stops the listener,
 * which ends the accept loop.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Hop.Core;

namespace Hop;

public sealed class LoopbackMcpHost : IDisposable
{
    /// <summary>
    /// Upper bound on bytes read while looking for the end of the headers; if the blank line is not
    /// within the first 16384 bytes, the request is rejected with 400.
    /// </summary>
    private const int HeaderCap = 16 * 1024;
    /// <summary>
    /// Largest accepted Content-Length, 262144 bytes; a larger declared length yields 413 before
    /// any body byte is read.
    /// </summary>
    private const int BodyCap = 256 * 1024;
    /// <summary>
    /// Serialises Start and Dispose so that _listener and _cancel are never replaced halfway.
    /// </summary>
    private readonly object _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cancel;
    private readonly int _bindPort;
    /// <summary>
    /// Volatile so IsListening sees the latest value without taking _gate.
    /// </summary>
    private volatile bool _listening;
    /// <summary>
    /// Starts as the requested port and is replaced by the listener's real port once bound; with
    /// bindPort 0 the OS picks one, e.g. 51234, and Port reports 51234.
    /// </summary>
    private int _port;
    private readonly string? _optionalBearer;

    public LoopbackMcpHost(int bindPort = AiWorkspace.Port, string? optionalBearer = null)
    {
        _bindPort = _port = bindPort;
        _optionalBearer = optionalBearer;
    }

    public bool IsListening => _listening;
    public int Port => _port;

    public void Start(McpProtocol protocol)
    {
        lock (_gate)
        {
            // Repeat calls after a successful start do nothing; after a failed start _listener is
            // null again, so Start can be retried.
            if (_listener is not null) return;
            TcpListener? listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Loopback, _bindPort);
                listener.Start();
                // The bound endpoint must itself be a loopback address; otherwise the listener is
                // stopped and the host stays not listening.
                if (listener.LocalEndpoint is not IPEndPoint local ||
                    !IPAddress.IsLoopback(local.Address))
                {
                    listener.Stop();
                    _listening = false;
                    return;
                }
                _listener = listener;
                _port = local.Port;
                _listening = true;
                _cancel = new CancellationTokenSource();
                // The token is captured before Task.Run so the loop keeps its own token even after
                // Dispose nulls _cancel.
                CancellationToken token = _cancel.Token;
                _ = Task.Run(() => AcceptLoop(listener, protocol, token));
            }
            catch (Exception)
            {
                // Any failure, such as the port already being in use, leaves the host stopped with
                // no listener, and the exception is not rethrown.
                _listening = false;
                try { listener?.Stop(); } catch (Exception) { }
                _listener = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _listening = false;
            // Cancel comes first so the loop sees cancellation; Stop then unblocks a pending
            // accept, whose exception makes the loop return. Both fields are null-checked, so
            // repeated Dispose calls do no harm.
            try { _cancel?.Cancel(); } catch (Exception) { }
            try { _listener?.Stop(); } catch (Exception) { }
            _cancel?.Dispose();
            _cancel = null;
            _listener = null;
        }
    }

    private async Task AcceptLoop(TcpListener listener, McpProtocol protocol, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            // Any accept failure, including cancellation or a stopped listener, ends the loop for
            // good.
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { return; }
            // Each client is handled without awaiting, so a slow client does not hold up further
            // accepts; _port is read at accept time.
            _ = Task.Run(() => HandleClient(client, protocol, _port, _optionalBearer, token));
        }
    }

    private static async Task HandleClient(TcpClient client, McpProtocol protocol, int port,
        string? optionalBearer, CancellationToken token)
    {
        using (client)
        {
            try
            {
                // These socket timeouts cover synchronous socket operations; the linked token
                // below bounds the asynchronous request read.
                client.ReceiveTimeout = 8000;
                client.SendTimeout = 8000;
                NetworkStream stream = client.GetStream();
                // The remote peer must be loopback too, and this is checked before any request
                // bytes are read.
                if (client.Client.RemoteEndPoint is not IPEndPoint remote ||
                    !IPAddress.IsLoopback(remote.Address))
                {
                    await WriteResponse(stream, 403, "Forbidden", "{\"error\":\"forbidden\"}", token);
                    return;
                }
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Only ReadRequest uses this 8-second budget; Dispatch and the response writes use
                // the outer token.
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                Incoming incoming = await ReadRequest(stream, timeout.Token);
                if (incoming.ErrorStatus != 0)
                {
                    await WriteResponse(stream, incoming.ErrorStatus, Reason(incoming.ErrorStatus),
                        "{\"error\":\"rejected\"}", token);
                    return;
                }
                // Any Sec-Fetch-* header marks a browser-originated request, which is refused
                // before Host and Origin are even consulted.
                if (incoming.BrowserFetch || !LoopbackPolicy.Allows(incoming.Host, incoming.Origin, port))
                {
                    await WriteResponse(stream, 403, "Forbidden", "{\"error\":\"forbidden\"}", token);
                    return;
                }
                // Authorization is checked before path routing, so a caller without a valid bearer
                // gets 401 even for an unknown path.
                if (!LoopbackPolicy.AcceptsBearer(incoming.Authorization, optionalBearer))
                {
                    await WriteResponse(stream, 401, "Unauthorized", null, token);
                    return;
                }
                if (!string.Equals(incoming.Path, "/mcp", StringComparison.Ordinal))
                {
                    await WriteResponse(stream, 404, "Not Found", "{\"error\":\"not found\"}", token);
                    return;
                }
                // OPTIONS is matched case-insensitively, while GET, DELETE and POST must be upper
                // case; for example "get" falls through to 405.
                if (incoming.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteResponse(stream, 204, "No Content", null, token);
                    return;
                }
                if (incoming.Method == "GET")
                {
                    await WriteResponse(stream, 200, "OK", McpProtocol.StatusDocument(true, port), token);
                    return;
                }
                if (incoming.Method == "DELETE")
                {
                    bool ended = protocol.EndSession(incoming.Session, incoming.WorkerKey);
                    await WriteResponse(stream, ended ? 204 : 404, ended ? "No Content" : "Not Found",
                        null, token);
                    return;
                }
                if (incoming.Method != "POST")
                {
                    await WriteResponse(stream, 405, "Method Not Allowed", null, token);
                    return;
                }
                // Media-type parameters are dropped, so "application/json; charset=utf-8" becomes
                // "application/json"; a missing header gives null, which fails the comparison and
                // yields 415.
                string? contentType = incoming.ContentType?.Split(';')[0].Trim();
                if (!string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteResponse(stream, 415, "Unsupported Media Type", null, token);
                    return;
                }
                // The body is decoded as UTF-8; Dispatch's status, body, session and client key
                // are all carried into the response.
                McpDispatch result = await protocol.Dispatch(System.Text.Encoding.UTF8.GetString(incoming.Body),
                    incoming.Session, token, incoming.ClientKey, incoming.WorkerKey);
                await WriteResponse(stream, result.StatusCode, Reason(result.StatusCode),
                    result.Body, token, result.Session, result.ClientKey);
            }
            catch (Exception)
            {
                // Suppressed deliberately; never faults the accept loop.
            }
        }
    }

    /// <summary>
    /// Parsed request; a nonzero ErrorStatus means parsing stopped and the other fields keep their
    /// defaults.
    /// </summary>
    private sealed class Incoming
    {
        public static Incoming Fail(int status) => new() { ErrorStatus = status };
        public int ErrorStatus { get; init; }
        public string Method { get; init; } = "";
        public string Path { get; init; } = "";
        public string? Host { get; set; }
        public string? Origin { get; set; }
        public bool BrowserFetch { get; set; }
        public string? Session { get; set; }
        public string? WorkerKey { get; set; }
        public string? ClientKey { get; set; }
        public string? Authorization { get; set; }
        public string? ContentType { get; set; }
        public int? ContentLength { get; set; }
        public byte[] Body { get; set; } = Array.Empty<byte>();
    }

    // Single-request reader: rejects any Transfer-Encoding and reads exactly the
    // Content-Length body; the connection is closed after one request/response.
    private static async Task<Incoming> ReadRequest(NetworkStream stream, CancellationToken token)
    {
        using MemoryStream received = new();
        byte[] buffer = new byte[2048];
        int headerEnd = -1;
        // Each read is capped so that received never grows past HeaderCap, and after every chunk
        // Find rescans the whole buffer for the blank line.
        while (received.Length < HeaderCap)
        {
            int cap = HeaderCap - (int)received.Length;
            int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, cap)), token);
            // End of stream before the header terminator means an incomplete request.
            if (read == 0) return Incoming.Fail(400);
            received.Write(buffer, 0, read);
            // GetBuffer can be longer than the data written, so the real length is passed
            // explicitly.
            headerEnd = Find(received.GetBuffer(), (int)received.Length);
            if (headerEnd >= 0) break;
        }
        if (headerEnd < 0) return Incoming.Fail(400);

        // The text ends before the CRLFCRLF terminator and is split on CRLF only.
        string[] lines = System.Text.Encoding.ASCII.GetString(received.GetBuffer(), 0, headerEnd).Split("\r\n");
        if (lines.Length == 0) return Incoming.Fail(400);
        string[] requestLine = lines[0].Split(' ');
        // The request line needs a method and a target; the HTTP version is not checked.
        if (requestLine.Length < 2) return Incoming.Fail(400);
        Incoming incoming = new() { Method = requestLine[0], Path = PathOf(requestLine[1]) };
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':');
            if (colon <= 0) return Incoming.Fail(400);
            string name = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            // Any repeated header name, compared case-insensitively, rejects the whole request,
            // including headers this parser does not otherwise read.
            if (!seen.Add(name)) return Incoming.Fail(400);
            if (name.StartsWith("Sec-Fetch-", StringComparison.OrdinalIgnoreCase))
                incoming.BrowserFetch = true;
            else if (name.Equals("Mcp-Session-Id", StringComparison.OrdinalIgnoreCase))
                incoming.Session = value;
            else if (name.Equals("Hop-Client-Key", StringComparison.OrdinalIgnoreCase))
                incoming.ClientKey = value;
            else if (name.Equals("Hop-Worker-Key", StringComparison.OrdinalIgnoreCase))
                incoming.WorkerKey = value;
            else if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                incoming.Authorization = value;
            else if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                incoming.ContentType = value;
            else if (name.Equals("Host", StringComparison.OrdinalIgnoreCase))
                incoming.Host = value;
            else if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                incoming.Origin = value;
            else if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                return Incoming.Fail(400);
            else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                // NumberStyles.None accepts only plain digits, so values such as "+5" or "1,000"
                // give 400.
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int length) || length < 0)
                    return Incoming.Fail(400);
                if (length > BodyCap) return Incoming.Fail(413);
                incoming.ContentLength = length;
            }
        }
        // Bytes after the CRLFCRLF that were already read belong to the body; for example, with
        // 300 bytes received and headerEnd at 200, leftover is 96.
        int leftover = (int)received.Length - (headerEnd + 4);
        int wanted = incoming.ContentLength ?? 0;
        byte[] body = new byte[wanted];
        // Bytes beyond Content-Length are ignored, and without a Content-Length the body is empty.
        int copied = Math.Min(leftover, wanted);
        if (copied > 0) Buffer.BlockCopy(received.GetBuffer(), headerEnd + 4, body, 0, copied);
        // Keeps reading until exactly Content-Length bytes are in hand; an early end of stream
        // gives 400.
        while (copied < wanted)
        {
            int read = await stream.ReadAsync(body.AsMemory(copied, wanted - copied), token);
            if (read == 0) return Incoming.Fail(400);
            copied += read;
        }
        incoming.Body = body;
        return incoming;
    }

    // The absolute-target path discriminator: a leading '/' is origin-form (path is the whole
    // target); otherwise the target is absolute-form and the path is the parsed URI's AbsolutePath.
    // A '?' never makes an origin-form target an absolute form.
    private static string PathOf(string target)
    {
        // For example "/mcp?x=1" yields "/mcp".
        if (target.StartsWith('/'))
        {
            int query = target.IndexOf('?');
            return query < 0 ? target : target[..query];
        }
        return Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) ? uri.AbsolutePath : target;
    }

    private static int Find(byte[] data, int length)
    {
        // Returns the index of the first byte of the first CR LF CR LF sequence within length, or
        // -1 if there is none.
        for (int i = 0; i + 3 < length; i++)
        {
            if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10) return i;
        }
        return -1;
    }

    private static async Task WriteResponse(NetworkStream stream, int status, string reason, string? body,
        CancellationToken token, string? session = null, string? clientKey = null)
    {
        byte[] payload = body is null ? Array.Empty<byte>() :
            System.Text.Encoding.UTF8.GetBytes(body);
        System.Text.StringBuilder head = new();
        head.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture))
            .Append(' ').Append(reason).Append("\r\n");
        head.Append("Content-Length: ").Append(payload.Length.ToString(CultureInfo.InvariantCulture))
            .Append("\r\n");
        // Each connection carries a single exchange, so every response announces that it will
        // close.
        head.Append("Connection: close\r\n");
        if (session is not null) head.Append("Mcp-Session-Id: ").Append(session).Append("\r\n");
        if (clientKey is not null) head.Append("Hop-Client-Key: ").Append(clientKey).Append("\r\n");
        if (status == 405) head.Append("Allow: GET, POST, DELETE, OPTIONS\r\n");
        // Content-Type is sent only with a body; 401, 405, 415 and 204 responses carry none.
        if (body is not null) head.Append("Content-Type: application/json; charset=utf-8\r\n");
        head.Append("\r\n");
        // The header block is ASCII-encoded, with the session and client key strings from Dispatch
        // written as they are.
        byte[] headBytes = System.Text.Encoding.ASCII.GetBytes(head.ToString());
        await stream.WriteAsync(headBytes.AsMemory(), token);
        if (payload.Length > 0) await stream.WriteAsync(payload.AsMemory(), token);
    }

    /// <summary>
    /// Any status not listed here maps to "OK".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK",
        202 => "Accepted",
        204 => "No Content",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        413 => "Payload Too Large",
        _ => "OK",
    };
}
