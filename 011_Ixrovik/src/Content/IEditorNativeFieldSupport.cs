using Ixrovik.Content.Contracts;

namespace Ixrovik.Content;

/// <summary>
/// Content-layer field support owned by the native provider package and
/// discovered by the editor's native-field strategy. The editor (paths, versions,
/// errors) never names a provider or its item shapes.
/// </summary>
public interface IEditorNativeFieldSupport
{
    /// <summary>Descriptor for a native pool item (typically the version-0 baseline),
    /// carrying the owning document so translated fields can be filtered.</summary>
    ContentItemDescriptor DescribeProviderItem(Ixrovik.ComponentProviders.ContentItemReference reference);

    /// <summary>Whether a native pool field may be read through this descriptor: fields
    /// must belong to the item's document and to the descriptor's template.</summary>
    bool CanReadField(Ixrovik.Operations.ItemDescriptor descriptor, System.Guid fieldId);

    /// <summary>Provider identity stamped as the owner of native pool items.</summary>
    string ProviderName { get; }
}
