namespace Ixrovik.Licensing;

/// <summary>
/// String feature keys. Checking a single constant is not enough: Full grants everything, and
/// PageWizard is usable only together with Ai.
/// </summary>
public static class LicenseFeatures
{
    /// <summary>
    /// Grants access to every module. Acts as an override for the other features.
    /// </summary>
    public const string Full = "full";

    /// <summary>
    /// Grants access to AI-related functionality.
    /// </summary>
    public const string Ai = "ai";

    /// <summary>
    /// Grants access to the translation features. Complements the AI feature.
    /// </summary>
    public const string Translation = "translation";

    /// <summary>
    /// Grants access to the AI-based page wizard. Requires the AI feature to be enabled too.
    /// </summary>
    public const string PageWizard = "page-wizard";

    /// <summary>
    /// Grants access to the reviews feature.
    /// </summary>
    public const string Reviews = "reviews";

    /// <summary>
    /// Grants access to core foundation functionality like the tool system and MCP server. Will always be granted for development.
    /// </summary>
    public const string Minimal = "minimal";
}
