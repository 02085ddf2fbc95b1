/*
 * Builds a feedback mailto link whose subject and body carry the app and Windows versions, each
 * percent-encoded separately before joining into the query.
 */
namespace Hop.Core;

public static class FeedbackMail
{
    public static string Subject(string version) => "Hop " + version;

    public static string Body(string version, string windowsVersion)
        => $"Hop {version}\nWindows {windowsVersion}\n\n";

    public static string Mailto(string version, string windowsVersion)
    {
        // Each value is encoded on its own so spaces and the body's newlines become %20 and %0A
        // rather than breaking the query.
        var parts = "subject=" + Encode(Subject(version)) + "&body=" + Encode(Body(version, windowsVersion));
        return "mailto:feedback@mail.example?" + parts;
    }

    private static string Encode(string value) => Uri.EscapeDataString(value);
}
