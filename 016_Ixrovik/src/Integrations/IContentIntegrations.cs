/*
 * Holds icon constants, contracts for icon sources and an icon catalog, and integration health and
 * description contracts. Sources and the catalog return the same list shape of picker icons.
 */
namespace Ixrovik.Integrations;

public static class ContentIconDefaults
{
    public const string IconRoutePrefix = "/-/icon/";

    /// <summary>The neutral placeholder's path relative to the shared CMS images root.</summary>
    public const string PlaceholderIconPath = "Neutral/32x32/document.svg";
}

public interface IContentIconCatalog
{
    IReadOnlyList<ContentIconDescriptor> GetPickerIcons();
}

public interface IContentIconSource
{
    string Name { get; }

    /// <summary>
    /// Try pattern: the bool says whether an icon was found, and icon is meaningful only when it is
    /// true.
    /// </summary>
    bool TryGetIcon(string iconPath, out ContentIcon icon);

    IReadOnlyList<ContentIconDescriptor> GetPickerIcons();
}

public enum ContentIntegrationHealth
{
    NotConfigured,
    Ready,
    Unavailable,
    ResyncRequired,
}

public interface IContentIntegrationInfo
{
    ContentIntegrationDescriptor DescribeIntegration();
}

public interface IContentIntegrationRegistry
{
    IReadOnlyList<ContentIntegrationDescriptor> GetIntegrations();
}
