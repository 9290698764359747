namespace Ixrovik.Server;

/// <summary>
/// Host-side policy for fetching URLs on an operator's behalf.
/// </summary>
public sealed class WebFetchOptions
{
    /// <summary>
    /// Configuration section: <c>Ixrovik:Ai:WebFetch</c>.
    /// </summary>
    public const string SectionName = "Ixrovik:Ai:WebFetch";

    /// <summary>
    /// URL prefixes the operator has authorised the AI to fetch, such as
    /// <c>https://example.com/</c>.
    /// </summary>
    public List<string> TrustedUrlPrefixes { get; set; } = [];
}
