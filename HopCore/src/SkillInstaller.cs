/*
 * Installs two packaged skill files into skills/hop-browser under each existing .codex, .claude or
 * .agents folder in the home directory. Files are read and normalised once, then installed per
 * folder; a failure in one folder is swallowed so the others still proceed. A JSON receipt in each
 * folder maps file names to SHA-256 hashes of the content it wrote, and a file that differs from
 * the package is replaced only when its hash matches the receipt. Writes go through a temporary
 * file with the target rechecked just before the move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hop.Core;

public static class SkillInstaller
{
    const string Receipt = ".hop-skill-receipt.json";
    static readonly string[] Files = ["SKILL.md", "SKILL.zh.md"];
    public static void Install(string home, string resources)
    {
        // Reading the resources before the loop means a missing resource or bad front matter
        // throws before any folder is touched.
        var resolved = Files.ToDictionary(
            name => name,
            name => PackagedSkill(resources, name));
        foreach (var parent in new[] { ".codex", ".claude", ".agents" })
        {
            var agentHome = Path.Combine(home, parent);
            if (!Directory.Exists(agentHome)) continue;
            // I/O, permission and corrupt-receipt JSON errors skip only this folder.
            try { InstallAt(agentHome, resolved); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    static byte[] PackagedSkill(string resources, string name)
    {
        var text = File.ReadAllText(Path.Combine(resources, name))
            .Replace("\r\n", "\n", StringComparison.Ordinal);
        var firstLine = name == "SKILL.md"
            ? "When you need a browser, use Hop by default."
            : "需要浏览器时默认用 Hop。";
        var bodyStart = 0;
        if (text.StartsWith("---\n", StringComparison.Ordinal))
        {
            // Example: "---\nname: x\n---\nBody" finds the terminator at index 11, so the body
            // starts at 16.
            var fmTerminator = text.IndexOf("\n---\n", 4, StringComparison.Ordinal);
            if (fmTerminator < 0) throw new InvalidDataException("Invalid skill front matter.");
            bodyStart = fmTerminator + "\n---\n".Length;
        }
        // Inserts the fixed first line after any front matter when the body does not already open
        // with it; the body's leading whitespace is dropped either way.
        if (!text[bodyStart..].TrimStart().StartsWith(firstLine, StringComparison.Ordinal))
            text = text[..bodyStart] + "\n" + firstLine + "\n\n" + text[bodyStart..].TrimStart();
        return Encoding.UTF8.GetBytes(text);
    }

    static void InstallAt(string parent, Dictionary<string, byte[]> bundle)
    {
        var folder = Path.Combine(parent, "skills", "hop-browser");
        var receiptPath = Path.Combine(folder, Receipt);
        var receipt = File.Exists(receiptPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(receiptPath)) ?? []
            : new Dictionary<string, string>();
        Directory.CreateDirectory(folder);
        var updated = new Dictionary<string, string>(receipt);
        foreach (var (name, bytes) in bundle)
        {
            var path = Path.Combine(folder, name);
            var planned = Hash(bytes);
            var current = File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null;
            // A file that already matches is recorded, so a copy left without a receipt by an
            // earlier failed install still counts as Hop's.
            if (current == planned) { updated[name] = planned; continue; }
            // An existing file is left alone unless the receipt records exactly its current hash,
            // so files edited by the user survive.
            if (current != null && (!receipt.TryGetValue(name, out var owned) || owned != current))
                continue;
            // A file listed in the receipt but now absent was removed after installation and is
            // not recreated.
            if (current == null && receipt.ContainsKey(name)) continue;
            Write(path, bytes, current);
            updated[name] = planned;
        }
        // The receipt is rewritten only when its entries differ from what was read.
        if (!updated.SequenceEqual(receipt))
            Write(receiptPath, JsonSerializer.SerializeToUtf8Bytes(updated),
                File.Exists(receiptPath) ? Hash(File.ReadAllBytes(receiptPath)) : null);
    }
    /// <summary>
    /// Upper-case hex, the same form stored in the receipt and compared with existing files.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    static void Write(string path, byte[] bytes, string? expectedHash)
    {
        // With a null expected hash the target must not exist, and the non-overwriting Move throws
        // IOException if it has appeared; the finally block removes the temporary file when the
        // move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, bytes);
            if (expectedHash != null &&
                (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != expectedHash))
                throw new IOException("Skill changed during install.");
            File.Move(temporary, path, overwrite: expectedHash != null);
        }
        finally { File.Delete(temporary); }
    }
}
