/*
 * Tests the one-time machine approval that gates MCP initialize requests, the rule for when a
 * sensitive page action must be confirmed, and the check on custom model endpoints. Setup joins a
 * BrowserSettings, a MachineApproval that counts its saves, and an McpProtocol whose approval
 * callback defers to Authorize, so every dispatched initialize reaches the prompt callback the
 * test supplies. Admitted reports whether an initialize was answered with a result rather than an
 * error, and the prompt and save counters then show what happened.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

public class MachineApprovalTests
{
    /// <summary>
    /// The initialize request every approval test dispatches, with JSON-RPC id 1.
    /// </summary>
    private static readonly string Initialize = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method = "initialize", @params = new { clientInfo = new { name = "Codex" } } });

    // Joined as App.StartAiServices joins them: every initialize goes through Authorize.
    private static (McpProtocol, MachineApproval, BrowserSettings, Func<int>) Setup(Func<CancellationToken, Task<bool>> ask)
    {
        var settings = new BrowserSettings();
        var saves = 0;
        // Each save bumps the counter, and the Func returned from Setup reads how many times the
        // settings were persisted.
        var approval = new MachineApproval(settings, () => saves++);
        // The tool runner always answers "ok", so only the approval callback decides the outcome
        // here.
        var protocol = new McpProtocol((_, token) => approval.Authorize(ask, token), (_, _, _, _) => Task.FromResult("ok"));
        return (protocol, approval, settings, () => saves);
    }

    /// <summary>
    /// A refused initialize comes back as a JSON-RPC error object with no "result" member, so a
    /// non-null result means the client was admitted.
    /// </summary>
    private static async Task<bool> Admitted(McpProtocol protocol) => JsonNode.Parse((await protocol.Dispatch(Initialize)).Body)!["result"] != null;

    [Fact]
    public async Task MachineApprovedOnceIsNotAskedAgainUntilRevoked()
    {
        var asked = 0;
        var (protocol, approval, settings, saves) = Setup(_ => { asked++; return Task.FromResult(true); });
        Assert.True(await Admitted(protocol));
        Assert.True(await Admitted(protocol));
        // The second initialize must reuse the stored approval: one prompt, the setting on, and
        // one save.
        Assert.Equal((1, true, 1), (asked, settings.AiMachineApproved, saves()));

        // Revoke clears the setting and saves again, which makes the save count 2, and the next
        // initialize prompts a second time.
        approval.Revoke();
        Assert.Equal((false, 2), (settings.AiMachineApproved, saves()));
        Assert.True(await Admitted(protocol));
        Assert.Equal(2, asked);
    }

    [Fact]
    public async Task PromptInvalidatedWhileOpenDoesNotApprove()
    {
        var answer = new TaskCompletionSource<bool>();
        var (protocol, approval, settings, saves) = Setup(_ => answer.Task);
        // Deliberately not awaited, so the prompt stays open on the TaskCompletionSource while
        // InvalidatePending runs.
        var pending = Admitted(protocol);
        // AI control turned off while the prompt is open; the person then says yes.
        approval.InvalidatePending();
        answer.SetResult(true);
        // The late yes is discarded: the client is refused, the setting stays off and nothing is
        // saved.
        Assert.False(await pending);
        Assert.Equal((false, 0), (settings.AiMachineApproved, saves()));
    }

    [Fact]
    public void SensitiveActionsAskOnlyWithTheSettingOn()
    {
        // (action name, file, unnamed submit) → asks with the setting on
        (string, bool, bool, bool)[] cases = [("Delete post", false, false, true), ("删除", false, false, true), ("", true, false, true), ("", false, true, true), ("Next page", false, false, false)];
        foreach (var (name, file, unnamedSubmit, sensitive) in cases)
        {
            Assert.Equal(sensitive, ActionPolicy.RequiresConfirmation(true, name, file, unnamedSubmit));
            Assert.False(ActionPolicy.RequiresConfirmation(false, name, file, unnamedSubmit));
        }
    }

    [Fact]
    public void CustomEndpointMustBeHttpsWithoutQuery()
    {
        // Only https without a query string passes; plain http or any query is rejected.
        Assert.True(BackgroundModel.TryValidateEndpoint("https://llm.example/v1"));
        Assert.False(BackgroundModel.TryValidateEndpoint("http://llm.example/v1"));
        Assert.False(BackgroundModel.TryValidateEndpoint("https://llm.example/v1?key=1"));
    }
}
