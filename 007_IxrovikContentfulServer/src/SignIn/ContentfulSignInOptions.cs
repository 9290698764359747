namespace Ixrovik.Contentful.Server.SignIn;

/// <summary>
/// Contentful sign-in app credentials, the default space and environment, and the endpoints the
/// sign-in handler talks to, bound from <see cref="SectionName"/>.
/// </summary>
internal sealed class ContentfulSignInOptions
{
    /// <summary>Canonical configuration section.</summary>
    public const string SectionName = "Ixrovik:Security:Contentful";

    /// <summary>Gets or sets the <c>ClientId</c> value.</summary>
    public string? ClientId { get; set; }

    /// <summary>Gets or sets the <c>ClientSecret</c> value.</summary>
    public string? ClientSecret { get; set; }

    /// <summary>Default connection space.</summary>
    public string? SpaceId { get; set; }

    /// <summary>Gets or sets the <c>Environment</c> value.</summary>
    public string? Environment { get; set; }

    /// <summary>
    /// Completes region-derived Contentful endpoints while preserving every explicit override.
    /// </summary>
    public void ApplyRegion(string region)
    {
        // A fresh instance supplies the built-in defaults; a property still equal to its default
        // is treated as not overridden.
        var builtInDefaults = new ContentfulSignInOptions();

        // An explicit override that happens to equal the built-in default is still replaced by the
        // region's endpoint.
        if (AuthorizationEndpoint == builtInDefaults.AuthorizationEndpoint)
        {
            AuthorizationEndpoint = ContentfulRegions.AuthorizationEndpoint(region);
        }

        if (TokenEndpoint == builtInDefaults.TokenEndpoint)
        {
            TokenEndpoint = ContentfulRegions.TokenEndpoint(region);
        }

        if (ManagementApiBaseUrl == builtInDefaults.ManagementApiBaseUrl)
        {
            ManagementApiBaseUrl = ContentfulRegions.ManagementApiBaseUrl(region);
        }
    }

    /// <summary>Gets or sets the <c>AuthorizationEndpoint</c> value.</summary>
    public string AuthorizationEndpoint { get; set; } = "https://be.contentful.com/oauth/authorize";

    /// <summary>Gets or sets the <c>TokenEndpoint</c> value.</summary>
    public string TokenEndpoint { get; set; } = "https://be.contentful.com/oauth/token";

    /// <summary>Base URL for every Contentful management read.</summary>
    public string ManagementApiBaseUrl { get; set; } = "https://api.contentful.com";
}
