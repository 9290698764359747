namespace Ixrovik.PublicSites;

/// <summary>
/// Sources a public site selection can come from.
/// </summary>
public static class PublicSiteSelectionSources
{
    /// <summary>
    /// Source names are reported as strings; keep them stable for anything that reads them.
    /// </summary>
    public const string Environment = "environment";
    public const string ConnectionString = "public-site-connection-string";
    public const string SettingsItem = "public-site-settings-item";
    /// <summary>
    /// The priority given to the host's own site definitions when sources are ranked.
    /// </summary>
    public const int HostSiteDefinitionPriority = 70;
}
