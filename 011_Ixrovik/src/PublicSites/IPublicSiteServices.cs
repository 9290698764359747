namespace Ixrovik.PublicSites;

/// <summary>Builds the effective list of public sites.</summary>
public interface IEffectivePublicSites
{
    List<Ixrovik.Models.EffectivePublicSiteDto> Build();
}

/// <summary>Lists the public sites an item may be published under.</summary>
public interface IPublicSiteCandidates
{
    IReadOnlyList<PublicSiteCandidate> GetSites(Ixrovik.Content.ContentItemDescriptor item);
}

/// <summary>Matches an item to a public site.</summary>
public interface IPublicSiteMatchService
{
    /// <summary>
    /// Exact needs the site name to match; Best may fall back to the closest candidate.
    /// </summary>
    PublicSiteMatch Match(Ixrovik.Content.ContentItemDescriptor item, string siteName, SiteSelectionMode mode);
}

/// <summary>The registered public sites.</summary>
public interface IPublicSiteRegistry
{
    IReadOnlyList<PublicSiteEntry> GetEntries();
}

/// <summary>Resolves the public address of a page for a matched site.</summary>
public interface IPublicSiteResolver
{
    /// <summary>
    /// Names which resolver produced a result, for reporting.
    /// </summary>
    string Source { get; }

    PublicSiteResolverResult TryResolve(Ixrovik.Content.ContentItemDescriptor pageItem, PublicSiteMatch match);
}

/// <summary>Selects the public site for an item.</summary>
public interface IPublicSiteSelectionService
{
    PublicSiteResolution Resolve(Ixrovik.Content.ContentItemDescriptor item, string siteName, SiteSelectionMode mode);
}

/// <summary>Public sites configured in settings.</summary>
public interface IPublicSiteSettingsStore
{
    IReadOnlyList<PublicSiteSettingsEntry> GetEntries();
}

/// <summary>Builds the published path of an item on a site.</summary>
public interface IPublishedPathBuilder
{
    /// <summary>
    /// Returns null when no path can be built; explanations are added to warnings.
    /// </summary>
    string TryBuildPath(Ixrovik.Content.ContentItemDescriptor item, PublicSiteCandidate site, string mappingRootPath, List<string> warnings);
}

/// <summary>How a site name is matched.</summary>
public enum SiteSelectionMode
{
    Best,
    Exact
}
