/*
 * Finds which MCP client programs are present and adds a Hop server entry, carrying a per-client
 * key header, to each one's config file. Detect builds one candidate per known client from the
 * home and roaming folders plus environment overrides. It keeps a candidate when its folder, its
 * config file or its executable on PATH exists. AddEntry only transforms text: a profile with no
 * Collection gets TOML edited by regex, and any other profile gets JSON that is validated with
 * JsonDocument and then spliced at an offset found by Utf8JsonReader, so comments and layout
 * survive. Connect applies AddEntry to the file on disk.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Hop.Core;

public static class ClientSetup
{
	public static IReadOnlyList<ClientProfile> Detect(string home, string roaming, Func<string, string?> environment)
	{
		// An empty variable counts as unset, so it falls back to the default instead of producing
		// an empty path.
		string Setting(string key, string fallback)
		{
			string? value = environment(key);
			return value is { Length: > 0 } ? value : fallback;
		}
		string claude = Setting("CLAUDE_CONFIG_DIR", home);
		// Each tuple holds the folder whose existence marks the client present, an executable base
		// name for the PATH search, and the profile used for writing; a null Collection selects
		// the TOML branch of AddEntry.
		var candidates = new (string Directory, string Executable, ClientProfile Profile)[]
		{
			(Setting("CODEX_HOME", Path.Combine(home, ".codex")), "codex", new("Codex", Path.Combine(Setting("CODEX_HOME", Path.Combine(home, ".codex")), "config.toml"), null, null, false)),
			(environment("CLAUDE_CONFIG_DIR") is { Length: > 0 } ? claude : Path.Combine(home, ".claude"), "claude", new("Claude Code", Path.Combine(claude, ".claude.json"), "mcpServers", "url", true)),
			(Path.Combine(home, ".cursor"), "cursor", new("Cursor", Path.Combine(home, ".cursor", "mcp.json"), "mcpServers", "url", false)),
			(Path.Combine(roaming, "Code", "User"), "code", new("VS Code", Path.Combine(roaming, "Code", "User", "mcp.json"), "servers", "url", true)),
			(Path.Combine(Setting("GEMINI_CLI_HOME", home), ".gemini"), "gemini", new("Gemini CLI", Path.Combine(Setting("GEMINI_CLI_HOME", home), ".gemini", "settings.json"), "mcpServers", "httpUrl", false)),
			(Path.Combine(home, ".qwen"), "qwen", new("Qwen Code", Path.Combine(home, ".qwen", "settings.json"), "mcpServers", "httpUrl", false)),
			(Path.Combine(home, ".qoder"), "qoder", new("Qoder", Path.Combine(home, ".qoder", "settings.json"), "mcpServers", "url", true)),
			(Path.Combine(home, ".workbuddy"), "workbuddy", new("WorkBuddy", Path.Combine(home, ".workbuddy", "mcp.json"), "mcpServers", "url", true)),
			(Path.Combine(home, ".codebuddy"), "codebuddy", new("CodeBuddy", Path.Combine(Setting("CODEBUDDY_CONFIG_DIR", home), ".codebuddy.json"), "mcpServers", "url", true)),
			(Setting("KIMI_CODE_HOME", Path.Combine(home, ".kimi-code")), "kimi", new("Kimi Code", Path.Combine(Setting("KIMI_CODE_HOME", Path.Combine(home, ".kimi-code")), "mcp.json"), "mcpServers", "url", false))
		};
		string[] directories = (environment("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
		// Only .exe and .cmd are tried in each PATH folder, and the result keeps the candidate
		// order.
		return candidates.Where(p => Directory.Exists(p.Directory) || File.Exists(p.Profile.Path) || directories.Any(dir => new[] { ".exe", ".cmd" }.Any(ext => File.Exists(Path.Combine(dir.Trim('"'), p.Executable + ext))))).Select(p => p.Profile).ToArray();
	}
	public static string AddEntry(ClientProfile profile, string original, Func<string>? newKey = null)
	{
		newKey ??= () => Guid.NewGuid().ToString("D");
		if (profile.Collection is null)
		{
			// Run on the text from the hop header onward, this requires that table's own body,
			// before any next header, to hold a url line equal to the endpoint.
			string managed = $@"(?m)\A\s*\[\s*mcp_servers\s*\.\s*(?:hop|""hop""|'hop')\s*\](?:(?!^\s*\[)[\s\S])*?^\s*url\s*=\s*[""']{Regex.Escape(AiWorkspace.Endpoint)}[""']\s*(?:#.*)?$";
			var existing = Regex.Matches(original, @"(?im)^\s*\[\s*mcp_servers\s*\.\s*(?:hop|""hop""|'hop')(?:\s*\.[^\]]+)?\s*\]");
			// A headers subtable holds the hop table's key, so it is not another hop table.
			Match[] tables = existing.Where(table => !Regex.IsMatch(table.Value, @"^\s*\[mcp_servers\.hop\.(?:http_headers|env_http_headers)\]$")).ToArray();
			// Any hop header, even a lone headers subtable, means editing instead of appending: a
			// single hop table at the endpoint gets a key unless a headers key or subtable exists,
			// and every other case throws.
			if (existing.Count > 0)
			{
				if (tables.Length == 1 && Regex.IsMatch(original[tables[0].Index..], managed))
				{
					Match header = tables[0];
					string suffix = original[(header.Index + header.Length)..];
					// The key may already sit inline in the table body (the text before the next
					// header) or in a headers subtable, before or after it.
					if (Regex.IsMatch(Regex.Split(suffix, @"(?m)^\s*\[", RegexOptions.None)[0], @"(?m)^\s*(?:http_headers|env_http_headers)\s*=") || Regex.IsMatch(original, @"(?m)^\s*\[mcp_servers\.hop\.(?:http_headers|env_http_headers)\]"))
						return original;
					// The key line goes right after the header line, copying its line ending, so a
					// header ending in \r\n gets \r\n after the new line.
					int insert = original.IndexOf('\n', header.Index + header.Length);
					if (insert < 0) throw new InvalidDataException("Invalid Hop MCP table.");
					string newline = insert > 0 && original[insert - 1] == '\r' ? "\r\n" : "\n";
					return original.Insert(insert + 1, TomlHeader(newKey()) + newline);
				}
				throw new InvalidDataException("Existing Hop MCP entry.");
			}
			// With no hop table present, other spellings of mcp_servers are refused, since TOML
			// rejects a table defined twice.
			if (Regex.IsMatch(original, @"(?im)^\s*(?:\[\s*[""']mcp_servers|(?:mcp_servers|[""']mcp_servers[""'])\s*=|mcp_servers\s*\.)")) throw new InvalidDataException("Unsupported MCP table format.");
			return original.TrimEnd() + (original.Length == 0 ? "" : "\n\n") + $"[mcp_servers.hop]\nurl = \"{AiWorkspace.Endpoint}\"\n" + TomlHeader(newKey()) + "\n";
		}
		if (string.IsNullOrWhiteSpace(original)) original = "{}";
		// Parsing only validates; the edit is textual, and these options match the reader below so
		// both see the same tokens.
		using var document = JsonDocument.Parse(original, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
		JsonElement root = document.RootElement;
		if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected a JSON config object.");
		JsonProperty[] collections = root.EnumerateObject().Where(property => property.NameEquals(profile.Collection)).ToArray();
		if (collections.Length > 1) throw new InvalidDataException("Duplicate MCP collections.");
		var entry = new JsonObject { [profile.UrlProperty] = AiWorkspace.Endpoint };
		if (profile.Typed) entry["type"] = "http";
		string[] path = [];
		string replacement;
		if (collections.Length == 1)
		{
			JsonElement collection = collections[0].Value;
			if (collection.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid MCP collection.");
			JsonProperty[] hops = collection.EnumerateObject().Where(property => property.NameEquals("hop")).ToArray();
			if (hops.Length != 0)
			{
				// Only a single hop object whose url is exactly the endpoint is extended; anything
				// else is refused, not overwritten.
				if (hops.Length > 1 || hops[0].Value.ValueKind != JsonValueKind.Object || !hops[0].Value.TryGetProperty(profile.UrlProperty, out JsonElement url) || url.ValueKind != JsonValueKind.String || url.GetString() != AiWorkspace.Endpoint) throw new InvalidDataException("Existing Hop MCP entry.");
				JsonElement hop = hops[0].Value;
				path = [profile.Collection, "hop"];
				if (hop.TryGetProperty("headers", out JsonElement headers))
				{
					if (headers.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid Hop headers.");
					if (headers.EnumerateObject().Any(h => h.Name.Equals("Hop-Client-Key", StringComparison.OrdinalIgnoreCase))) return original;
					path = [profile.Collection, "hop", "headers"];
					// The key becomes the first header, with a comma only if other headers follow,
					// so an empty {} stays valid JSON.
					replacement = "\n      \"Hop-Client-Key\": " + JsonSerializer.Serialize(newKey()) + (headers.EnumerateObject().Any() ? "," : "") + "\n";
				}
				else replacement = "\n      \"headers\": " + Headers(newKey()) + ",\n";
			}
			else
			{
				path = [profile.Collection];
				entry["headers"] = Headers(newKey());
				replacement = "\n    \"hop\": " + entry + (collection.EnumerateObject().Any() ? "," : "") + "\n";
			}
		}
		else
		{
			entry["headers"] = Headers(newKey());
			replacement = "\n  " + JsonSerializer.Serialize(profile.Collection) + ": {\"hop\": " + entry + "}" + (root.EnumerateObject().Any() ? "," : "") + "\n";
		}
		byte[] source = System.Text.Encoding.UTF8.GetBytes(original);
		var reader = new Utf8JsonReader(source, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
		reader.Read();
		// Each step skips to a property named path[i] at depth i+1, a direct member of the object
		// just entered, and requires its value to open an object; for [servers, hop] this stops on
		// the brace after "hop" at depth 2.
		for (int i = 0; i < path.Length;)
		{
			while (reader.Read() && (reader.CurrentDepth != i + 1 || reader.TokenType != JsonTokenType.PropertyName || !reader.ValueTextEquals(path[i])));
			if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) throw new InvalidDataException("Invalid Hop config object.");
			i++;
		}

		// TokenStartIndex is that brace's byte offset; the UTF-8 char count of the bytes through
		// it gives the string index just after the brace.
		return original.Insert(System.Text.Encoding.UTF8.GetCharCount(source.AsSpan(0, (int)reader.TokenStartIndex + 1)), replacement);
	}

	private static JsonObject Headers(string key) => new() { ["Hop-Client-Key"] = key };

	private static string TomlHeader(string key) => "http_headers = { \"Hop-Client-Key\" = " + JsonSerializer.Serialize(key) + " }";

	public static void Connect(ClientProfile profile)
	{
		bool exists = File.Exists(profile.Path);
		string original = exists ? File.ReadAllText(profile.Path) : "";
		string updated = AddEntry(profile, original);
		if (updated == original)
			return;

		Directory.CreateDirectory(Path.GetDirectoryName(profile.Path)!);
		string temporary = profile.Path + ".hop-" + Guid.NewGuid().ToString("N");
		try
		{
			File.WriteAllText(temporary, updated);
			if (!exists)
				File.Move(temporary, profile.Path);
			else
			{
				// The file is read again just before replacing, so an edit made since the first
				// read is not overwritten.
				if (File.ReadAllText(profile.Path) != original)
					throw new IOException("Client config changed.");

				File.Replace(temporary, profile.Path, temporary + ".backup");
			}
		}
		finally
		{
			// After a successful Move or Replace the temporary is gone and this does nothing;
			// after a failure it removes the partial file.
			File.Delete(temporary);
		}
	}
}
