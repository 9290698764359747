using System.Threading.Tasks;

namespace Ixrovik.ComponentProviders;

/// <summary>
/// Copies components into this provider with fresh ids.
/// </summary>
public interface IComponentCopyProvider
{
    /// <summary>
    /// Copies a component from the source provider to this provider with new IDs.
    /// Handles parent and child relationships dynamically using IComponentCopyFieldProcessor implementations.
    /// </summary>
    Task<ComponentData> CopyComponentFrom(
        IComponentsProvider sourceProvider,
        ComponentData sourceComponent,
        string targetPlaceholderKey,
        int targetIndex,
        System.Collections.Generic.Dictionary<string, string> idMap);
}
