using System.Text.Json;

namespace Hop.Core;

/// <summary>
/// The data files' one way to be written: staging in a side file keeps the old file whole if
/// writing fails halfway.
/// </summary>
internal static class JsonFile
{
    public static void Write<T>(string path, T value)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporary, JsonSerializer.Serialize(value));
        File.Move(temporary, path, overwrite: true);
    }
}
