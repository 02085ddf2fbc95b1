/*
 * Keeps named string secrets as Windows data-protection files named after each secret, with a
 * .dpapi extension, in one directory. Write encrypts the text for the current user and replaces
 * the file atomically. Read reverses this and returns null when no file exists.
 */
using System.Security.Cryptography;
using System.Text;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace Hop;

internal sealed class LocalSecrets(string directory)
{
    private string PathFor(string name) => Path.Combine(directory, name + ".dpapi");

    internal async Task<string?> Read(string name)
    {
        var path = PathFor(name); if (!File.Exists(path)) return null;
        var protectedBytes = await File.ReadAllBytesAsync(path); var provider = new DataProtectionProvider();
        // Unprotecting uses the parameterless provider, because the protected data carries its own
        // descriptor.
        var buffer = await provider.UnprotectAsync(CryptographicBuffer.CreateFromByteArray(protectedBytes));
        CryptographicBuffer.CopyToByteArray(buffer, out var bytes);
        // The plaintext bytes are zeroed once the string is built, even if decoding throws.
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    internal async Task Write(string name, string value)
    {
        var destination = PathFor(name); var provider = new DataProtectionProvider("LOCAL=user");
        var buffer = CryptographicBuffer.ConvertStringToBinary(value, BinaryStringEncoding.Utf8);
        var protectedBuffer = await provider.ProtectAsync(buffer); CryptographicBuffer.CopyToByteArray(protectedBuffer, out var bytes);
        var temp = destination + "." + Guid.NewGuid().ToString("N");
        // The write goes to a uniquely named temp file that is then moved over the destination, so
        // the old secret is replaced as a whole. After a successful move, the delete in finally
        // finds nothing to remove.
        try { await File.WriteAllBytesAsync(temp, bytes); File.Move(temp, destination, true); }
        finally { File.Delete(temp); }
    }

    internal void Remove(string name) => File.Delete(PathFor(name));
    internal bool Has(string name) => File.Exists(PathFor(name));
}
