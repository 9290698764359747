/*
 * Lowercase, hyphenated string codes for seven connection refusals. Because they are public
 * constants, their values are copied into calling assemblies at compile time, so changing one
 * needs those rebuilt.
 */
namespace Ixrovik.Umbraco.Contracts;

public static class UmbracoConnectionRefusals
{
    public const string Unreachable = "unreachable";
    public const string CredentialRejected = "credential-rejected";
    public const string HttpsRequired = "https-required";
    public const string VersionTooOld = "version-too-old";
    public const string MountKeyMismatch = "mount-key-mismatch";
    public const string InstallationChanged = "installation-changed";
    public const string Refused = "refused";
}
