/*
 * Resolves a public origin from the IXROVIK_PUBLIC_SITE_URL variable and pairs it with the already
 * matched site. A missing value gives an empty result, an invalid value gives a warning, and a
 * valid value gives a selection only when a site was matched.
 */
using System;
using Ixrovik.Content;

namespace Ixrovik.PublicSites;

public class EnvironmentPublicSiteResolver : IPublicSiteResolver
{
    public const string VariableName = "IXROVIK_PUBLIC_SITE_URL";

    private readonly Func<string> _read;

    /// <summary>
    /// The default source reads the variable on every TryResolve, so a changed value is seen
    /// without rebuilding the resolver.
    /// </summary>
    public EnvironmentPublicSiteResolver()
        : this(() => Environment.GetEnvironmentVariable(VariableName))
    {
    }

    public EnvironmentPublicSiteResolver(Func<string> read)
    {
        _read = read;
    }

    public string Source => "environment";

    public PublicSiteResolverResult TryResolve(ContentItemDescriptor pageItem, PublicSiteMatch match)
    {
        var result = new PublicSiteResolverResult { Source = Source };
        var raw = _read();
        if (string.IsNullOrWhiteSpace(raw)) return result; // Not configured: not a warning.

        // The normalization error is prefixed with the variable name so the warning says where the
        // bad value came from.
        if (!PublicOrigin.TryNormalize(raw, out var origin, out var error))
        {
            result.Warnings.Add(VariableName + ": " + error);
            return result;
        }

        // With a valid origin but no matched site, the result carries neither a selection nor a
        // warning.
        if (match.Site != null)
        {
            result.Selection = new PublicSiteSelection
            {
                Name = VariableName,
                Origin = origin,
                Source = Source,
                SiteName = match.Site.Name,
                RootPath = match.Site.RootPath,
                Languages = match.Site.Languages
            };
        }

        return result;
    }
}
