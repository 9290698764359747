using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

/// <summary>
/// Converts between an editor's edit coordinate and the reference a
/// contract backend addresses the same item by.
/// </summary>
#pragma warning disable CS1591
public static class ContractCoordinates
{
    /// <summary>The contract reference for an edit coordinate, or <c>null</c> if no backend serves its store.</summary>
    public static ContentRef? ToReference(IContentStores stores, ContentEditCoordinate? coordinate)
    {
        if (stores is null)
            throw new System.ArgumentNullException(nameof(stores));
        if (coordinate is null)
            return null;

        // A store with no contract backend belongs to the legacy editor, so a missing backend
        // means no reference rather than an error.
        ContentBackend? backend = stores.Resolve(coordinate.StoreId);
        if (backend is null)
            return null; // the legacy editor's store: no contract address

        // The backend turns the persisted version into its own selector; the same coordinate can
        // yield different selectors on different backends.
        return new ContentRef(
            coordinate.StoreId,
            coordinate.Item.ItemId,
            coordinate.Locale,
            backend.Editable.SelectorForPersistedVersion(coordinate.Version));
    }

    /// <summary>A contract reference's coordinate, by resolving its selector.</summary>
    public static ContentEditCoordinate ToCoordinate(IContentStores stores, ContentRef reference)
    {
        if (stores is null)
            throw new System.ArgumentNullException(nameof(stores));
        if (reference is null)
            throw new System.ArgumentNullException(nameof(reference));

        // The reference itself is tried first so its selector can pick the backend; the store id
        // alone is the fallback.
        ContentBackend? backend = stores.Resolve(reference) ?? stores.Resolve(reference.StoreId);
        // Unlike ToReference, a missing backend throws here, because a selector can only be turned
        // back into a version by the backend that issued it.
        if (backend is null)
            throw new System.InvalidOperationException(
                $"No contract backend serves {reference.StoreId}, so its selector cannot be read back.");

        return new ContentEditCoordinate(
            reference.ToAddress(),
            reference.Locale,
            backend.Editable.PersistedVersionOf(reference.Version));
    }
}
#pragma warning restore CS1591
