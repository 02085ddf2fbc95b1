/*
 * Runs the in-page action script in one headless Chromium page that ChromiumFixture shares across
 * the class. PageFunction joins several shipped scripts into a single function of (op, args,
 * approved, expectedURL) and keeps the form guard enabled only while that body runs. Run adds
 * refBase and refClient to the arguments and calls the function with the page's current URL unless
 * told otherwise. A typical test loads a body with Load, calls read_page to collect element refs,
 * and passes those refs to later operations, often with an earlier run's result as the approval.
 * _refBase gives each test instance its own ref range, so refs handed out by one test are never
 * valid in another.
 */
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

/// <summary>One headless Chromium page for the class; each test writes its own body.</summary>
public sealed class ChromiumFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test runs; null! only covers the time before that.
    /// </summary>
    internal ChromiumPage Page { get; private set; } = null!;
    public async Task InitializeAsync() => Page = await ChromiumPage.OpenAsync("<!DOCTYPE html><title>Hop test</title><body></body>");
    public async Task DisposeAsync() => await Page.DisposeAsync();
}

/// <summary>The page function composed as MainWindow.Helpers.cs composes it, called as the window calls it.</summary>
public sealed class PageFunctionTests(ChromiumFixture fixture) : IClassFixture<ChromiumFixture>
{
    private static string Asset(string name) => ChromiumPage.Asset(name);
    /// <summary>
    /// The guard script followed by a line that turns the guard off, so injecting it leaves the
    /// guard disabled until PageFunction enables it.
    /// </summary>
    private static readonly string Guard =
        Asset("AIFormGuard.js") + "\nif (globalThis.hopAIFormGuard) globalThis.hopAIFormGuard.enabled = false;";
    /// <summary>
    /// The guard is injected only when no earlier call installed it, so repeated calls share one
    /// global guard state; enabled is reset in finally even when the action throws. The placeholder
    /// comment in AIPage.js is replaced with the upload and screenshot-audit scripts.
    /// </summary>
    private static readonly string PageFunction =
        "function(op,args,approved,expectedURL) {\n" + Asset("ArticleReader.js") + "\n" +
        Asset("protected-fields.js") + "\n" +
        "if (!globalThis.hopAIFormGuard) {\n" + Guard + "\n}\n" +
        "const guardState=globalThis.hopAIFormGuard; guardState.enabled=true; try {\n" +
        Asset("AIPage.js").Replace("/* HOP_ACTION_EXTENSION */", Asset("upload.js") + "\n" +
            Asset("screenshot-audit.js")) + "\n} finally { guardState.enabled=false; } }";
    /// <summary>
    /// Static counter shared by all instances; xUnit creates a new instance for each test, so
    /// refBase takes the next multiple of a million (1,000,000, then 2,000,000).
    /// </summary>
    private static long _document;
    private readonly ChromiumPage _page = fixture.Page;
    // Each test is a new document to the page function, as RefBase is per document.
    private readonly long _refBase = Interlocked.Increment(ref _document) * 1_000_000;

    /// <summary>
    /// The body is embedded as a JSON string literal so that quotes and newlines in the HTML
    /// survive inside the script.
    /// </summary>
    private async Task Load(string body) => await _page.EvaluateAsync($"document.body.innerHTML = {JsonValue.Create(body).ToJsonString()}");

    private Task<JsonNode?> Run(string op, JsonObject? args = null, JsonNode? approved = null, string? url = null)
    {
        // Uses an empty object when no args are given; refBase and refClient are always
        // overwritten.
        args ??= [];
        args["refBase"] = _refBase;
        args["refClient"] = "client";
        // Defaults expectedURL to the page's own URL; any other URL makes the page function throw.
        return _page.CallAsync(PageFunction, op, args, approved, url ?? _page.Url);
    }

    /// <summary>
    /// Returns the ref of the first element whose name matches exactly, and throws if none does.
    /// </summary>
    private static string Ref(JsonNode read, string name) =>
        (string)read["elements"]!.AsArray().First(element => (string?)element!["name"] == name)!["ref"]!;

    [Fact]
    public async Task ReadPageReturnsTextAndRefsOnTheExpectedPageOnly()
    {
        await Load("<h1>Welcome</h1><p>Hello <b>there</b></p><a href=/next>Next page</a><button>Go</button><p hidden>Secret note</p>");
        var read = (await Run("read_page"))!;
        // The hidden paragraph is left out, block elements become separate lines, and inline runs
        // are joined with spaces. Only the link and the button get refs, numbered refBase+1 and
        // refBase+2, and the link's href is resolved against the page URL.
        Assert.True((bool)read["untrusted"]!);
        Assert.Equal("Welcome\nHello there\nNext page Go", (string?)read["text"]);
        var elements = read["elements"]!.AsArray();
        Assert.Equal([$"{_refBase + 1}", $"{_refBase + 2}"], elements.Select(element => (string)element!["ref"]!));
        Assert.Equal(_page.Url + "next", (string?)elements[0]!["href"]);
        // A second read keeps the refs of elements already handed out.
        Assert.Equal(Ref(read, "Go"), Ref((await Run("read_page", new() { ["query"] = "go" }))!, "Go"));
        // An expected URL other than the page's own makes the call throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run("read_page", url: "https://example.com/"));
    }

    [Fact]
    public async Task ClickDescribesThenClicksTheApprovedRef()
    {
        await Load("<form action=/send><button onclick=\"event.preventDefault(); document.title='clicked'\">Delete account</button></form>");
        // Without an approval, click only describes the target: its action name, that it submits a
        // form, that it has no file input, and a doc object carrying the ref.
        var first = (await Run("click", new() { ["ref"] = Ref((await Run("read_page"))!, "Delete account") }))!;
        Assert.Equal("Delete account", (string?)first["actionName"]);
        Assert.True((bool)first["submit"]!);
        Assert.False((bool)first["file"]!);
        Assert.NotNull(first["doc"]);
        // Passing the first result as the approval performs the click; the handler sets the title,
        // which proves it ran.
        var done = await Run("click", new() { ["ref"] = (string)first["doc"]!["ref"]! }, first);
        Assert.NotNull(done!["payload"]);
        Assert.Equal("clicked", (string?)await _page.EvaluateAsync("document.title"));
        // A ref whose element is gone is refused.
        await Load("<button>Other</button>");
        // Once the body is replaced, the old ref is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run("click", new() { ["ref"] = (string)first["doc"]!["ref"]! }));
    }

    [Fact]
    public async Task TypeTextAndFillFormActOnTheSecondRun()
    {
        await Load("<label>Name <input id=name></label><label>Notes <textarea id=notes></textarea></label>");
        var read = (await Run("read_page"))!;
        var typeArgs = new JsonObject { ["ref"] = Ref(read, "Name"), ["text"] = "Ada" };
        // Without an approval, type_text returns a plan and leaves the field empty.
        var first = (await Run("type_text", typeArgs))!;
        Assert.Equal("", await ValueOf("name"));
        await Run("type_text", (JsonObject)typeArgs.DeepClone(), first);
        Assert.Equal("Ada", await ValueOf("name"));
        var fields = new JsonArray(new JsonObject { ["ref"] = Ref(read, "Name"), ["text"] = "Grace" }, new JsonObject { ["ref"] = Ref(read, "Notes"), ["text"] = "Hi" });
        // The fields array is cloned for each run because a JsonNode can have only one parent, and
        // each run places it in a new args object.
        var plan = (await Run("fill_form", new() { ["fields"] = fields.DeepClone() }))!;
        Assert.Equal(2, plan["fields"]!.AsArray().Count);
        // The approved run fills both fields and reports filled as 2.
        Assert.Equal(2, (int)(await Run("fill_form", new() { ["fields"] = fields.DeepClone() }, plan))!["payload"]!["filled"]!);
        Assert.Equal("Grace|Hi", await ValueOf("name") + "|" + await ValueOf("notes"));
    }

    /// <summary>
    /// The id is pasted inside single quotes in the script, so it must be a plain id with no quote
    /// characters.
    /// </summary>
    private async Task<string?> ValueOf(string id) => (string?)await _page.EvaluateAsync($"document.getElementById('{id}').value");

    [Fact]
    public async Task PasswordFieldIsNamedButNeverReadOrTyped()
    {
        await Load("<label>Password <input id=pw type=password value=hunter2></label>");
        // The password field is listed and marked protected, but its value is not returned.
        var field = (await Run("read_page"))!["elements"]![0]!;
        Assert.True((bool)field["protected"]!);
        Assert.Null(field["value"]);
        // Typing into a protected field throws even before any approval, and the field keeps its
        // value.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Run("type_text", new() { ["ref"] = (string)field["ref"]!, ["text"] = "x" }));
        Assert.Contains("Protected fields require the person", refused.Message);
        Assert.Equal("hunter2", await ValueOf("pw"));
    }

    [Fact]
    public async Task FindsTextAndWaitsForIt()
    {
        await Load("<p>The quick brown fox</p><input value='brown field'>");
        // Matching ignores case, so "BROWN" finds the paragraph; the input's value is not counted,
        // which leaves a count of 1.
        var found = (await Run("find_in_page", new() { ["text"] = "BROWN" }))!;
        Assert.Equal(1, (int)found["count"]!);
        Assert.Equal("The quick brown fox", (string?)found["matches"]![0]);
        // wait_for reports found false while the text is absent and true once the paragraph has
        // been appended.
        Assert.False((bool)(await Run("wait_for", new() { ["text"] = "arrived" }))!["found"]!);
        await _page.EvaluateAsync("document.body.append(Object.assign(document.createElement('p'), { textContent: 'Order arrived' }))");
        Assert.True((bool)(await Run("wait_for", new() { ["text"] = "arrived" }))!["found"]!);
    }

    [Fact]
    public async Task ViewportAuditMasksThePasswordField()
    {
        await Load("<input style='position:absolute;left:10px;top:20px;width:100px;height:30px;box-sizing:border-box' type=password><input value=plain>");
        // The mask is in CSS pixels: left 10, top 20, right 10 + 100 = 110 and bottom 20 + 30 =
        // 50, with border-box keeping the drawn size equal to width and height. The plain input
        // gets no mask, and a repeated audit must return an identical result.
        var audit = (await Run("windows_audit_viewport"))!;
        var mask = Assert.Single(audit["masks"]!.AsArray())!;
        Assert.Equal([10.0, 20.0, 110.0, 50.0], new[] { "left", "top", "right", "bottom" }.Select(edge => (double)mask[edge]!));
        Assert.Equal((int)(await _page.EvaluateAsync("innerWidth"))!, (int)audit["viewport"]!["width"]!);
        Assert.True(JsonNode.DeepEquals(audit, await Run("windows_audit_viewport")));

        // The closed-control audit, called as AuditClosedControls calls it: DevTools also finds the
        // password field inside a same-origin frame, which only its frame's mask covers.
        await Load("<iframe style='position:absolute;left:200px;top:100px;width:300px;height:150px;border:0' srcdoc='<input type=password>'></iframe>");
        // Resolves at once if the srcdoc frame already holds its input; otherwise it waits for the
        // frame's load event.
        await _page.EvaluateAsync("new Promise(done => { const frame = document.querySelector('iframe'); if (frame.contentDocument.querySelector('input')) done(); else frame.onload = done; })");
        // The found nodes are resolved in the same execution context that the page function is
        // later called in.
        var world = await _page.WorldAsync();
        // The document is requested first so that DOM node ids from the search can be resolved.
        await _page.SendAsync("DOM.getDocument", new { depth = 0 });
        var search = await _page.SendAsync("DOM.performSearch", new { query = "input,iframe", includeUserAgentShadowDOM = false });
        var found = await _page.SendAsync("DOM.getSearchResults", new { searchId = (string)search["searchId"]!, fromIndex = 0, toIndex = (int)search["resultCount"]! });
        // The first four arguments mirror the page function's parameters (op, args carrying the
        // ref base and capture client, no approval, and the expected URL); a handle for each found
        // node is appended after them.
        List<object> arguments = [new { value = "windows_audit_closed" }, new { value = new { protocol = _refBase, capture = "client" } }, new { value = (object?)null }, new { value = _page.Url }];
        foreach (var id in found["nodeIds"]!.AsArray())
            arguments.Add(new { objectId = (string)(await _page.SendAsync("DOM.resolveNode", new { nodeId = (int)id!, executionContextId = world }))["object"]!["objectId"]! });
        // The search returns exactly two nodes, the iframe and the input inside its document.
        Assert.Equal(2, arguments.Count - 4);
        var closed = await _page.SendAsync("Runtime.callFunctionOn", new { executionContextId = world, functionDeclaration = PageFunction, returnByValue = true, awaitPromise = true, arguments });
        // One mask covering the frame box: 200,100 to 200 + 300 = 500 and 100 + 150 = 250.
        var frameMask = Assert.Single(closed["result"]!["value"]!.AsArray())!;
        Assert.Equal([200.0, 100.0, 500.0, 250.0], new[] { "left", "top", "right", "bottom" }.Select(edge => (double)frameMask[edge]!));
    }

    [Fact]
    public async Task PrintHtmlKeepsFieldsButNotTheProtectedValue()
    {
        await Load("<p>Invoice</p><input id=who><input id=pw type=password value=hunter2><script>1</script>");
        await _page.EvaluateAsync("document.getElementById('who').value = 'Ada Lovelace'; document.getElementById('pw').value = 'typed-secret'");
        // A full-page screenshot that requires HTML returns the serialized document. A normal
        // input's typed value is kept as an attribute, while the password's attribute value and
        // typed value are both dropped and scripts are removed.
        var print = (await Run("screenshot", new() { ["fullPage"] = true, ["requireHTML"] = true }))!;
        Assert.True((bool)print["privacyFiltered"]!);
        var html = (string)print["html"]!;
        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("Invoice", html);
        Assert.Contains("value=\"Ada Lovelace\"", html);
        Assert.DoesNotContain("hunter2", html);
        Assert.DoesNotContain("typed-secret", html);
        Assert.DoesNotContain("<script", html);
    }
}
