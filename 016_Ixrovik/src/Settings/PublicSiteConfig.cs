namespace Ixrovik.Settings;

/// <summary>
/// A public website published from one content root: where it is served, in which languages, and the
/// analytics accounts that measure it.
/// </summary>
public class PublicSiteConfig
{
    public SettingsId Id { get; set; }

    /// <summary>Unique among the mappings ignoring case.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The content store the root is in.</summary>
    public string Store { get; set; } = string.Empty;

    public Guid RootItemId { get; set; }
    public string RootPath { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;

    /// <summary>The site's public origin, such as https://www.example.com.</summary>
    public string Origin { get; set; } = string.Empty;

    /// <summary>The languages the site serves; empty serves every language.</summary>
    public List<string> Languages { get; set; } = new();

    public int SortOrder { get; set; }
    public string Ga4PropertyId { get; set; } = string.Empty;
    public string Ga4HostName { get; set; } = string.Empty;
    public string Ga4StreamId { get; set; } = string.Empty;
    public string SearchConsoleProperty { get; set; } = string.Empty;
    public string ClarityProjectId { get; set; } = string.Empty;
}
