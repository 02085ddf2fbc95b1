/*
 * Runs an installed AI command-line client once, headless, with the prompt on stdin and its tools
 * limited to the Hop MCP server and a given list. Client maps a loose name to an AiCli value. Run
 * finds the program with Locate and builds a reduced environment. It passes the worker key through
 * an environment variable or a temporary mcp.json, adds the Arguments and waits for exit. Output
 * is discarded, and I/O and start failures are swallowed.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Hop.Core;

public static class ExternalAi
{
	public const string WorkerHeader = "Hop-Worker-Key";
	private const string KeyVariable = "HOP_WORKER_KEY";

	/// <summary>
	/// Names differing only in case, surrounding space or a space versus a hyphen map alike;
	/// unknown or null names give null.
	/// </summary>
	public static AiCli? Client(string? name) => name?.Trim().ToLowerInvariant().Replace(' ', '-') switch
	{
		"codex" or "openai-codex" or "codex-cli" or "openai-codex-cli" => AiCli.Codex,
		"claude" or "claude-code" or "claude-cli" or "claude-desktop" => AiCli.Claude,
		"codebuddy-cn" or "codebuddy" or "workbuddy" or "code-buddy" or "work-buddy" or "codebuddy-code" or "workbuddy-code" or "codebuddy-cli" or "workbuddy-cli" => AiCli.CodeBuddy,
		_ => null
	};

	public static async Task Run(AiCli cli, string key, IReadOnlyList<string> tools, string prompt, CancellationToken token)
	{
		string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		// Only absolute PATH entries are kept before common per-user install folders are appended,
		// and this list also becomes the child's PATH.
		string[] paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(path => path.Trim().Trim('"')).Where(Path.IsPathFullyQualified).Concat([Path.Combine(profile, ".local", "bin"), Path.Combine(roaming, "npm"), Path.Combine(local, "codebuddy", "bin"), Path.Combine(local, "Microsoft", "WinGet", "Links")]).Distinct().ToArray();
		(string, string?)? executable = Locate(cli, paths);
		if (executable is not (var file, var script)) return;
		token.ThrowIfCancellationRequested();
		// The temp folder is the child's working directory and holds the MCP config, and it is
		// deleted in the outer finally.
		DirectoryInfo directory = Directory.CreateTempSubdirectory("hop-ai-");
		try
		{
			string config = Path.Combine(directory.FullName, "mcp.json");
			var start = new ProcessStartInfo(file)
			{
				WorkingDirectory = directory.FullName,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			// The child receives only the listed system variables plus PATH, HOME and one
			// config-folder override, and inherits no other variables from this process.
			start.Environment.Clear();
			foreach (string name in new[] { "SystemRoot", "WINDIR", "COMSPEC", "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP", "PROGRAMFILES", "PROGRAMFILES(X86)", "ProgramData", "PATHEXT" })
			{
				string? value = Environment.GetEnvironmentVariable(name);
				if (value is not null) start.Environment[name] = value;
			}
			start.Environment["PATH"] = string.Join(Path.PathSeparator, paths);
			start.Environment["HOME"] = profile;
			string variable = cli == AiCli.Codex ? "CODEX_HOME" : cli == AiCli.Claude ? "CLAUDE_CONFIG_DIR" : "CODEBUDDY_CONFIG_DIR";
			string? overrideDirectory = Environment.GetEnvironmentVariable(variable);
			if (overrideDirectory is not null && Path.IsPathFullyQualified(overrideDirectory)) start.Environment[variable] = overrideDirectory;
			if (script is not null) start.ArgumentList.Add(script);
			// The server config built by Arguments names this variable, not the key, so the key
			// stays off the command line.
			if (cli == AiCli.Codex) start.Environment[KeyVariable] = key;
			else
			{
				var entry = new { type = "http", url = AiWorkspace.Endpoint, headers = new Dictionary<string, string> { [WorkerHeader] = key } };
				File.WriteAllText(config, JsonSerializer.Serialize(new { mcpServers = new { hop = entry } }));
			}
			foreach (string argument in Arguments(cli, tools, config, directory.FullName)) start.ArgumentList.Add(argument);
			using Process process = new() { StartInfo = start };
			token.ThrowIfCancellationRequested();
			if (!process.Start()) return;
			try
			{
				// Both output pipes are drained concurrently so the child cannot stall on a full
				// pipe while the prompt is written; disposing stdin ends the prompt.
				Task stdout = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, token);
				Task stderr = process.StandardError.BaseStream.CopyToAsync(Stream.Null, token);
				await using (Stream input = process.StandardInput.BaseStream)
					await input.WriteAsync(Encoding.UTF8.GetBytes(prompt), token);

				await process.WaitForExitAsync(token);
				await Task.WhenAll(stdout, stderr);
			}
			finally
			{
				// A process still alive here, after cancellation or a failed write, has its whole
				// tree killed and gets two seconds to exit.
				if (!process.HasExited)
				{
					try { process.Kill(true); } catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
					using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(2));
					try { await process.WaitForExitAsync(cleanup.Token); } catch (OperationCanceledException) { }
				}
			}
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
		finally
		{
			try { directory.Delete(true); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
		}
	}

	internal static string[] Arguments(AiCli cli, IReadOnlyList<string> tools, string config, string directory)
	{
		if (cli == AiCli.Codex)
		{
			// Each tool name is JSON-quoted, which is also valid TOML string syntax, for example
			// ["a","b"].
			string allowed = string.Join(",", tools.Select(tool => JsonSerializer.Serialize(tool)));
			string server = $"mcp_servers={{hop={{url=\"{AiWorkspace.Endpoint}\",env_http_headers={{\"{WorkerHeader}\"=\"{KeyVariable}\"}},enabled_tools=[{allowed}]}}}}";
			return ["exec", "--sandbox", "read-only", "--ephemeral", "--ignore-user-config", "--skip-git-repo-check", "--cd", directory, "--disable", "shell_tool", "--disable", "shell_snapshot", "--disable", "unified_exec", "--disable", "view_image", "--disable", "apps", "--disable", "plugins", "--disable", "multi_agent", "--disable", "multi_agent_v2", "-c", "web_search=\"disabled\"", "-c", "approval_policy=\"never\"", "-c", "shell_environment_policy.inherit=\"none\"", "-c", server, "--", "-"];
		}
		// The other clients use the config file written by Run as their only MCP source, have
		// their built-in tools emptied and may call only mcp__hop__ tools.
		return ["-p", "--no-session-persistence", "--strict-mcp-config", "--mcp-config", config, "--setting-sources", "", "--tools", "", "--allowedTools", string.Join(",", tools.Select(tool => "mcp__hop__" + tool)), "--settings", """{"enabledMcpjsonServers":["hop"],"disableAllHooks":true}""", "--permission-mode", "dontAsk"];
	}

	private static (string File, string? Script)? Locate(AiCli cli, string[] paths)
	{
		string[] names = cli switch
		{
			AiCli.Codex => ["codex"],
			AiCli.Claude => ["claude"],
			_ => ["codebuddy", "cbc"]
		};
		foreach (string name in names)
		{
			// Native executables are tried first, name by name across all paths; failing that,
			// node.exe runs the package's bin script.
			string? file = paths.Select(path => Path.Combine(path, name + ".exe")).FirstOrDefault(File.Exists);
			if (file is not null) return (file, null);
		}
		string? node = paths.Select(path => Path.Combine(path, "node.exe")).FirstOrDefault(File.Exists);
		if (node is null) return null;
		string package = cli switch
		{
			AiCli.Codex => "@openai/codex",
			AiCli.Claude => "@anthropic-ai/claude-code",
			_ => "@tencent-ai/codebuddy-code"
		};
		foreach (string path in paths)
		{
			string moduleDirectory = Path.Combine(path, "node_modules", package);
			try
			{
				if (!File.Exists(Path.Combine(moduleDirectory, "package.json"))) continue;
				using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(moduleDirectory, "package.json")));
				if (!document.RootElement.TryGetProperty("bin", out JsonElement bin)) continue;
				foreach (string name in names)
				{
					// bin may be one string or an object keyed by command name, and default has
					// kind Undefined, which is skipped.
					JsonElement field = bin.ValueKind == JsonValueKind.String ? bin : bin.ValueKind == JsonValueKind.Object && bin.TryGetProperty(name, out JsonElement value) ? value : default;
					if (field.ValueKind != JsonValueKind.String) continue;
					string script = Path.GetFullPath(field.GetString()!, moduleDirectory);
					// The resolved script must lie inside the package folder, compared ignoring
					// case, so a bin path such as ../x is refused.
					if (script.StartsWith(moduleDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(script)) return (node, script);
				}
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { }
		}
		return null;
	}
}
