namespace Ixrovik.ComponentProviders;

/// <summary>
/// Explicit DI-owned fallback for legacy names that still resolve a provider
/// from a display reference. New page/provider state comparisons use typed
/// ownership on ContentItemReference; never parse Name/DisplayName evidence here,
/// which can be arbitrary authored content.
/// </summary>
public interface ILegacyComponentProviderDispatch
{
    /// <summary>
    /// Decides from typed ownership only, never from Name or DisplayName text.
    /// </summary>
    bool CanHandle(ContentItemReference pageReference);

    /// <summary>
    /// Creates the legacy provider for the page reference.
    /// </summary>
    IComponentsProvider CreateProvider(ContentItemReference pageReference);
}
