/*
 * Tests endpoint checking and request shape for the background chat model through a fake HTTP
 * handler, the choice of the newest Windows installer from a release feed, feedback mailto
 * encoding, and how external AI clients are recognized and given command-line arguments.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

public class CloudAndReleaseTests
{
    /// <summary>
    /// Hands every request to the given function instead of the network, so tests can inspect it
    /// and script the reply.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, Task<HttpResponseMessage>> reply) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => reply(request);
    }

    private static CloudProvider Custom => BackgroundModel.Providers.Single(p => p.Id == "custom");

    [Fact]
    public void EndpointAcceptsOnlyPlainHttpsAndEndsInChatCompletions()
    {
        // The first provider has a fixed endpoint, so the address passed in is ignored.
        Assert.Equal("https://api.deepseek.com/v1/chat/completions", BackgroundModel.Endpoint(BackgroundModel.Providers[0], "ignored").AbsoluteUri);
        // A custom base is trimmed and gets /chat/completions appended; one that already ends in
        // it is kept as it is.
        Assert.Equal("https://llm.test/v1/chat/completions", BackgroundModel.Endpoint(Custom, " https://llm.test/v1/ ").AbsoluteUri);
        Assert.Equal("https://llm.test/chat/completions", BackgroundModel.Endpoint(Custom, "https://llm.test/chat/completions").AbsoluteUri);
        // Refused: plain http, user info, a query, a fragment, and no scheme.
        foreach (var refused in new[] { "http://llm.test/v1", "https://u:p@llm.test/v1", "https://llm.test/v1?x=1", "https://llm.test/v1#x", "llm.test" })
            Assert.Throws<ArgumentException>(() => BackgroundModel.Endpoint(Custom, refused));
    }

    [Fact]
    public async Task GenerateSendsChatRequestAndRefusesEmptyReplies()
    {
        HttpRequestMessage? seen = null;
        JsonNode? sent = null;
        // The handler closes over this variable, so changing it later changes the next reply.
        var content = "  Draft  ";
        var model = new BackgroundModel(new HttpClient(new Answer(async request =>
        {
            seen = request;
            sent = JsonNode.Parse(await request.Content!.ReadAsStringAsync());
            var reply = JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } });
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) };
        })));
        // The reply is trimmed; the request is a POST with a bearer token and the exact body
        // asserted below.
        Assert.Equal("Draft", await model.Generate(Custom, "m1", "https://llm.test/v1", "k", "sys", "hi", default));
        Assert.Equal((HttpMethod.Post, "https://llm.test/v1/chat/completions", "Bearer k"), (seen!.Method, seen.RequestUri!.AbsoluteUri, seen.Headers.Authorization!.ToString()));
        Assert.Equal("""{"model":"m1","messages":[{"role":"system","content":"sys"},{"role":"user","content":"hi"}]}""", sent!.ToJsonString());
        // The official DeepSeek endpoint maps the old stored model and turns thinking off.
        await model.Generate(BackgroundModel.Providers[0], "deepseek-v4.1-flash", "", "k", "sys", "hi", default);
        Assert.Equal(("deepseek-flash", "disabled"), ((string)sent!["model"]!, (string)sent["thinking"]!["type"]!));
        content = " ";
        // A reply of only whitespace counts as empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => model.Generate(Custom, "m1", "https://llm.test/v1", "k", "sys", "hi", default));
    }

    [Fact]
    public void LatestPicksNewestStableWindowsReleaseWithThisInstaller()
    {
        // The download address the check expects, beside the feed it reads.
        var download = WindowsRelease.Feed.Replace("api.github.com/repos/", "github.com/") + "/download/";
        // tag[4..] drops the four-character platform prefix and TrimStart drops a leading "v", so
        // "win-v1.1.0" names Hop-1.1.0-x64-setup.exe.
        object Release(string tag, bool draft = false, bool prerelease = false, string? url = null, string arch = "x64") => new
        {
            tag_name = tag, draft, prerelease,
            assets = new[] { new { name = $"Hop-{tag[4..].TrimStart('v')}-{arch}-setup.exe", browser_download_url = url ?? download + tag + $"/Hop-{tag[4..].TrimStart('v')}-{arch}-setup.exe", digest = "sha256:ab" } },
        };
        // Draft 9.0.0, prerelease 8.0.0, mac 7.0.0, 6.0.0 from another host and arm64 5.0.0 are
        // all passed over, which leaves 1.1.0 as the newest.
        var releases = JsonSerializer.SerializeToElement(new[]
        {
            Release("win-v1.1.0"), Release("win-9.0.0", draft: true), Release("win-8.0.0", prerelease: true),
            Release("mac-7.0.0"), Release("win-6.0.0", url: "https://evil.test/Hop-6.0.0-x64-setup.exe"),
            Release("win-5.0.0", arch: "arm64"), Release("win-1.0.1"),
        });
        var latest = WindowsRelease.Latest(releases, new Version(1, 0, 0), "x64")!;
        Assert.Equal((new Version(1, 1, 0), "Hop-1.1.0-x64-setup.exe", download + "win-v1.1.0/Hop-1.1.0-x64-setup.exe", "sha256:ab"),
            (latest.Version, latest.Name, latest.Url.AbsoluteUri, latest.Digest));
        // Nothing is offered when the current version already equals the newest one.
        Assert.Null(WindowsRelease.Latest(releases, new Version(1, 1, 0), "x64"));
    }

    [Fact]
    public void FeedbackMailEncodesEachValue()
    {
        // "&" and "=" in the version are escaped as %26 and %3D so they cannot start new
        // parameters; the body repeats the subject, adds the Windows version and ends in a blank
        // line.
        Assert.Equal("mailto:feedback@mail.example?subject=Hop%201.0%26x%3Dy&body=Hop%201.0%26x%3Dy%0AWindows%2010.0.22631%0A%0A",
            FeedbackMail.Mailto("1.0&x=y", "10.0.22631"));
    }

    [Fact]
    public void ExternalAiNamesClientsAndBuildsTheirArguments()
    {
        // Names are trimmed and matched by product, so WorkBuddy maps to CodeBuddy; unknown and
        // null names give null.
        Assert.Equal([AiCli.Claude, AiCli.Codex, AiCli.CodeBuddy, null, null],
            new[] { "Claude Code", " OpenAI Codex ", "WorkBuddy", "gpt", null }.Select(ExternalAi.Client));
        var codex = ExternalAi.Arguments(AiCli.Codex, ["a", "b"], "cfg.json", "work");
        // Codex runs exec in the working folder passed after --cd, with "-" as the last argument.
        Assert.Equal(("exec", "work", "-"), (codex[0], codex[Array.IndexOf(codex, "--cd") + 1], codex[^1]));
        // Codex gets hop as a config override that reads its key from an environment variable and
        // allows only the listed tools.
        Assert.Contains($"mcp_servers={{hop={{url=\"{AiWorkspace.Endpoint}\",env_http_headers={{\"Hop-Worker-Key\"=\"HOP_WORKER_KEY\"}},enabled_tools=[\"a\",\"b\"]}}}}", codex);
        var claude = ExternalAi.Arguments(AiCli.Claude, ["a", "b"], "cfg.json", "work");
        // Claude names each allowed tool mcp__hop__ plus its name, joined by commas, and gets an
        // empty --tools value.
        Assert.Equal("mcp__hop__a,mcp__hop__b", claude[Array.IndexOf(claude, "--allowedTools") + 1]);
        Assert.Equal(("cfg.json", ""), (claude[Array.IndexOf(claude, "--mcp-config") + 1], claude[Array.IndexOf(claude, "--tools") + 1]));
    }
}
