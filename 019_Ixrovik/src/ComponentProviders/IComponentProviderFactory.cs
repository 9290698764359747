using Ixrovik.ComponentProviders;
using Sitecore.Data.Items;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Pairs a page test with creation, so a caller can pick a factory whose CanHandle returns true.
/// </summary>
public interface IComponentProviderFactory
{
    /// <summary>
    /// Determines if this factory can create a provider for the given page.
    /// </summary>
    bool CanHandle(Item pageItem);
    
    /// <summary>
    /// Creates a component provider for the given page.
    /// </summary>
    IComponentsProvider CreateProvider(Item pageItem);
}
