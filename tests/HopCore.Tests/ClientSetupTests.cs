/*
 * Runs client detection, MCP registration and skill installation against a temporary home folder
 * that holds config files each test writes. The checks cover user content surviving, a second run
 * leaving files byte-identical, foreign "hop" entries being refused without any change, and skill
 * copies landing only in agent folders that already exist.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Hop.Core.Tests;

public sealed class ClientSetupTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own temporary home, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("hop-home-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// Writes text at a path relative to the temporary home, creating folders as needed, and
    /// returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_home, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ConnectAddsKeyedHopEntriesOnceAndRefusesForeignOnes()
    {
        var codex = Write(".codex/config.toml", "# my settings\nmodel = \"o3\"\n");
        // The Cursor file has a comment and an unrelated server, and both must survive the
        // connect.
        var cursor = Write(".cursor/mcp.json", "{\n  // mine\n  \"mcpServers\": {\n    \"other\": { \"url\": \"http://x.test\" }\n  }\n}\n");
        // A hop entry that points elsewhere, which Connect must refuse rather than overwrite.
        const string foreign = """{"mcpServers":{"hop":{"httpUrl":"https://elsewhere.test/mcp"}}}""";
        var gemini = Write(".gemini/settings.json", foreign);
        // As App.ConnectClients runs it, with the roaming folder and PATH empty.
        var clients = ClientSetup.Detect(_home, Path.Combine(_home, "roaming"), _ => null);
        Assert.Equal(["Codex", "Cursor", "Gemini CLI"], clients.Select(c => c.Name));
        void ConnectAll()
        {
            // Gemini CLI is left out here because its foreign entry makes Connect throw.
            foreach (var client in clients.Where(c => c.Name != "Gemini CLI")) ClientSetup.Connect(client);
        }
        ConnectAll();
        var toml = File.ReadAllText(codex);
        // The hop table is appended after a blank line, with the client key sent as an HTTP
        // header.
        Assert.StartsWith("# my settings\nmodel = \"o3\"\n\n[mcp_servers.hop]\nurl = \"" + AiWorkspace.Endpoint + "\"\nhttp_headers = { \"Hop-Client-Key\" = \"", toml);
        var json = File.ReadAllText(cursor);
        Assert.Contains("// mine", json);
        // Skipping comments is needed because the file still holds the user's // comment.
        var servers = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!["mcpServers"]!;
        Assert.Equal(AiWorkspace.Endpoint, (string)servers["hop"]!["url"]!);
        Assert.True(Guid.TryParse((string)servers["hop"]!["headers"]!["Hop-Client-Key"]!, out _));
        Assert.Equal("http://x.test", (string)servers["other"]!["url"]!);

        ConnectAll();
        // Connecting again changes neither file, so the generated key is not replaced.
        Assert.Equal((toml, json), (File.ReadAllText(codex), File.ReadAllText(cursor)));
        Assert.Throws<InvalidDataException>(() => ClientSetup.Connect(clients.Single(c => c.Name == "Gemini CLI")));
        Assert.Equal(foreign, File.ReadAllText(gemini));

        // A hop entry keyed in a headers subtable is left as it is; any other hop subtable is refused.
        var keyed = $"[mcp_servers.hop]\nurl = \"{AiWorkspace.Endpoint}\"\n\n[mcp_servers.hop.http_headers]\n\"Hop-Client-Key\" = \"mine\"\n";
        File.WriteAllText(codex, keyed);
        // clients[0] is Codex, per the detection order asserted above.
        ClientSetup.Connect(clients[0]);
        Assert.Equal(keyed, File.ReadAllText(codex));
        File.WriteAllText(codex, keyed + "\n[mcp_servers.hop.env]\nA = \"1\"\n");
        Assert.Throws<InvalidDataException>(() => ClientSetup.Connect(clients[0]));
    }

    [Fact]
    public void SkillGoesOnlyToExistingAgentsAndSparesUserEdits()
    {
        var resources = Path.Combine(_home, "resources");
        Write("resources/SKILL.md", "---\nname: hop-browser\n---\nBody v1\n");
        Write("resources/SKILL.zh.md", "正文\n");
        Directory.CreateDirectory(Path.Combine(_home, ".codex"));
        Directory.CreateDirectory(Path.Combine(_home, ".agents"));
        // Only .codex and .agents exist, so only they receive the skill.
        SkillInstaller.Install(_home, resources);
        var codex = Path.Combine(_home, ".codex/skills/hop-browser/SKILL.md");
        // The "use Hop by default" line goes right after the front matter; the Chinese file gets
        // its own line at the top.
        Assert.Equal("---\nname: hop-browser\n---\n\nWhen you need a browser, use Hop by default.\n\nBody v1\n", File.ReadAllText(codex));
        Assert.StartsWith("\n需要浏览器时默认用 Hop。\n\n正文", File.ReadAllText(Path.Combine(_home, ".codex/skills/hop-browser/SKILL.zh.md")));
        Assert.False(Directory.Exists(Path.Combine(_home, ".claude")));

        // A copy the user changed is left as it is when a new version is installed.
        var edited = Write(".agents/skills/hop-browser/SKILL.md", "mine");
        Write("resources/SKILL.md", "---\nname: hop-browser\n---\nBody v2\n");
        SkillInstaller.Install(_home, resources);
        Assert.EndsWith("Body v2\n", File.ReadAllText(codex));
        Assert.Equal("mine", File.ReadAllText(edited));

        // A copy that already matches but has no receipt, as a failed install leaves it, is
        // still updated by the next version.
        Directory.CreateDirectory(Path.Combine(_home, ".claude/skills/hop-browser"));
        var unrecorded = Path.Combine(_home, ".claude/skills/hop-browser/SKILL.md");
        File.Copy(codex, unrecorded);
        // Installing the same version over the matching copy comes first; the next version must
        // still reach that copy.
        SkillInstaller.Install(_home, resources);
        Write("resources/SKILL.md", "---\nname: hop-browser\n---\nBody v3\n");
        SkillInstaller.Install(_home, resources);
        Assert.EndsWith("Body v3\n", File.ReadAllText(unrecorded));
    }
}
