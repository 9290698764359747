using Ixrovik.Content.Contracts;

namespace Ixrovik.Extensions.Types;

/// <summary>Reports a field's native default value for an item.</summary>
public interface INativeTypeDefaultsExtension : IContentExtension
{
    /// <summary>
    /// Returns null when the field has no native default for this item.
    /// </summary>
    string? NativeDefaultOf(ContentRef reference, Guid fieldId);
}
