using Ixrovik.Content.Layout.Model;

namespace Ixrovik.Content.Layout;

/// <summary>
/// Reads the optional layout facet.
/// An implementing backend reports each layout kind recognized for delivery in
/// its capability set and otherwise returns empty.
/// Layout design — See design/layout-converter.md.
/// Content model storage contract is defined in /design/content-model.md.
/// </summary>
public interface ILayoutReader
{
    /// <summary>
    /// A null version is accepted here; per the type summary, a kind the backend does not recognize
    /// yields an empty layout.
    /// </summary>
    LayoutDocument GetLayout(
        string storeId,
        Guid itemId,
        string language,
        int? version,
        LayoutKind kind);

    /// <summary>
    /// Null when the store has no default device.
    /// </summary>
    Guid? GetDefaultDeviceId(string storeId);
}
