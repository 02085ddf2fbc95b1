/*
 * Compile-time constants for the app version, publisher name, privacy policy link and feedback
 * address.
 */
namespace Hop.Core;
public static class HopVersion
{
    public const string Current = "1.0.0";
    public const string Publisher = "ralratra";
    public const string PrivacyPolicyUrl = "https://hop.ixbetor.com/privacy.html";
    public const string FeedbackAddress = "feedback@support.example";
}
