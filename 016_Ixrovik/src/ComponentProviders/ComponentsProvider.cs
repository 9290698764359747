using System.Linq;
using Ixrovik.Content;

namespace Ixrovik.ComponentProviders;

public class GetInsertOptionsRequest
{
    public GetInsertOptionsRequest()
    {
    }

    /// <summary>
    /// Mode defaults to LayoutMode.Final; the parameterless constructor leaves the enum default
    /// instead.
    /// </summary>
    public GetInsertOptionsRequest(string placeholderKey, LayoutMode mode = LayoutMode.Final)
    {
        PlaceholderKey = placeholderKey;
        Mode = mode;
    }

    public string PlaceholderKey { get; set; }

    public LayoutMode Mode { get; set; }
}

/// <summary>
/// Capability flags a components provider reports; only DistinguishesSharedComponents defaults to
/// true.
/// </summary>
public class ComponentsProviderSettings
{
    /// <summary>
    /// True if the provider is able to store variants of a page and the content of its placeholders
    /// for users.
    /// </summary>
    public bool SupportsPersonalization { get; set; }

    /// <summary>
    /// True if the provider knows about a shared layout for the entire Language.
    /// </summary>
    public bool SupportsLanguageSharedLayout { get; set; }

    /// <summary>True if provider renderers support distinguishing shared components from page-specific 
    /// components. Defaults to true.</summary>
    public bool DistinguishesSharedComponents { get; set; } = true;

    /// <summary>
    /// True if the provider writes placeholder content through composition.
    /// </summary>
    public bool WritesThroughComposition { get; set; }
}

/// <summary>
/// Where shared components are stored, and whether the user may choose the location.
/// </summary>
public class SharedComponentTargetInfo
{
    public string RootFolderId { get; set; } 
    public string RootFolderPath { get; set; }

    /// <summary>
    /// Indicates whether the user may select where the shared component is stored.
    /// </summary>
    public bool AllowUserSelection { get; set; }
}
