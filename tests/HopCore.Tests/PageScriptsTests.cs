/*
 * Runs the reader, translation and chat scripts against a fresh headless Chromium page per test.
 * Each test opens its own page with fixed HTML, evaluates or calls a shipped script on it, and
 * checks the JSON the script returns; the reader's result is checked through
 * ArticleText.ParsePayload.
 */
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

/// <summary>reader.js, translation.js and job-chat.js in headless Chromium, called as the window calls them.</summary>
public sealed class PageScriptsTests
{
    [Fact]
    public async Task ReaderReturnsTheArticleTitleAndText()
    {
        await using var page = await ChromiumPage.OpenAsync(
            "<title>Site</title><nav><a href=/>Home</a> <a href=/about>About us</a></nav><article><h1>Rivers</h1>" +
            "<p>A river is a natural stream of water flowing toward an ocean, a lake or another river.</p>" +
            "<p>Rivers carry sediment.</p></article>");
        // ExecuteScriptAsync hands back the completion value as JSON, which ArticleText parses.
        var payload = (await page.EvaluateAsync(ChromiumPage.Asset("reader.js")))?.ToJsonString() ?? "null";
        var article = ArticleText.ParsePayload(payload)!;
        Assert.Equal("Rivers", article.Title);
        // The navigation links are dropped, and the heading and paragraphs are separated by blank
        // lines.
        Assert.Equal("Rivers\n\nA river is a natural stream of water flowing toward an ocean, a lake or another river." +
            "\n\nRivers carry sediment.", article.Text);
    }

    [Fact]
    public async Task TranslationSamplesTheTextAndDeclaredLanguage()
    {
        await using var page = await ChromiumPage.OpenAsync(
            "<html lang=ja><body><p>こんにちは、\n 世界。</p><p hidden>非表示</p><input value=secret></body></html>");
        // The script is called with "sample", an empty string and "en-US".
        var sample = await page.CallAsync(ChromiumPage.Asset("translation.js"), "sample", "", "en-US");
        Assert.Equal("ja", (string?)sample!["declared"]);
        // The declared language comes from the html lang attribute; the newline and spaces in the
        // paragraph collapse to a single space, and the hidden paragraph and the input value are
        // left out.
        Assert.Equal("こんにちは、 世界。", (string?)sample["text"]);
    }

    [Fact]
    public async Task JobChatReadsFillsAndSendsOnlyForTheLatestMessage()
    {
        // A LinkedIn-shaped thread whose send button posts the composer's text as an own message.
        await using var page = await ChromiumPage.OpenAsync("""
            <div class=list>
              <div class="msg-s-event-listitem" data-event-urn="urn:0"><p class="msg-s-event-listitem__body">Hello, I applied.</p></div>
              <div class="msg-s-event-listitem msg-s-event-listitem--other" data-event-urn="urn:1"><p class="msg-s-event-listitem__body">Are you free on Tuesday?</p></div>
            </div>
            <div class="msg-form__contenteditable" contenteditable="true"></div>
            <button class="msg-form__send-button">Send</button>
            <script>
              document.querySelector('button').onclick = () => {
                const box = document.querySelector('[contenteditable]');
                document.querySelector('.list').insertAdjacentHTML('beforeend',
                  '<div class="msg-s-event-listitem" data-event-urn="urn:2"><p class="msg-s-event-listitem__body"></p></div>');
                document.querySelector('.list').lastElementChild.firstChild.textContent = box.innerText.trim();
                box.textContent = '';
              };
            </script>
            """);
        // job-chat.js is wrapped with protected-fields.js loaded first, as a function of the
        // platform, the expected URL, the operation and the expected message details.
        var script = "function(platform,expectedUrl,operation,target,expectedId,expectedMessage,expectedFile) {\n" +
            ChromiumPage.Asset("protected-fields.js") + "\n" + ChromiumPage.Asset("job-chat.js") + "\n}";
        const string question = "Are you free on Tuesday?", answer = "Yes, Tuesday afternoon works for me.";
        // Every call passes the page's own URL and an empty expected file.
        Task<JsonNode?> Call(string operation, string target = "", string id = "", string message = "") =>
            page.CallAsync(script, "linkedin", page.Url, operation, target, id, message, "");

        // Reading with the drafted answer finds the incoming question urn:1 as the latest message,
        // not unsafe, with the composer empty and nothing sent.
        var before = (await Call("read", answer))!;
        Assert.Equal((question, "urn:1", true, false, true, 0), ((string?)before["message"], (string?)before["messageId"],
            (bool)before["incoming"]!, (bool)before["unsafe"]!, (bool)before["composerEmpty"]!, (int)before["sentCount"]!));
        // An action for a message that is no longer the latest is refused and leaves the composer alone.
        Assert.False((bool)(await Call("fill", answer, "urn:0", "Hello, I applied."))!);
        Assert.True((bool)(await Call("read"))!["composerEmpty"]!);

        // With the latest message's id and text, fill and then send both succeed, and the page's
        // handler appends the sent text as a new own message.
        Assert.True((bool)(await Call("fill", answer, "urn:1", question))!);
        Assert.True((bool)(await Call("send", answer, "urn:1", question))!);
        // After sending, the latest message is the answer, which is not incoming, and sentCount is
        // 1.
        var after = (await Call("read", answer))!;
        Assert.Equal((1, false, answer), ((int)after["sentCount"]!, (bool)after["incoming"]!, (string?)after["message"]));
    }
}
