namespace Ixrovik.Server.Security;

/// <summary>
/// What one provider's CMS user store is shared between.
/// </summary>
/// <param name="Provider">the provider name</param>
/// <param name="Kind">how widely the provider's CMS user store is shared</param>
public sealed record CmsIdentityBoundary(string Provider, CmsIdentityBoundaryKind Kind)
{
    /// <summary>The scope names are counted under; <c>null</c> for a provider-wide store.</summary>
    public string? CountedScope(string scope) => Kind == CmsIdentityBoundaryKind.ProviderWide ? null : scope;
}
