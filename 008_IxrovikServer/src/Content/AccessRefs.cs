using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Server.Content;

/// <summary>The single construction rule for typed content-access handles (Composite G3): a handle is built from a
/// GenericStoreId + item id + locale + PERSISTED version ordinal through the store's own selector forms - never a
/// store-mismatched WithLocation, never an arithmetic token. 0 means current (registry/base ordinals never become
/// selectors).</summary>
internal static class AccessRefs
{
    /// <summary>A generic store id: a name the stores resolve directly is the id itself; otherwise the id of the
    /// store of that name, resolved through <see cref="IContentStores"/>. Unknown, or a failing lookup, asserts
    /// nothing.</summary>
    internal static string? StoreIdOf(IContentStores? stores, string? name)
    {
        // Null stores or a blank name yield null, never a guess.
        if (stores is null || string.IsNullOrWhiteSpace(name))
            return null;

        try
        {
            // A name that resolves directly is already an id; otherwise the store of that name
            // supplies its Id.
            return stores.Resolve(name!) is not null ? name : stores.StoreNamed(name!)?.Id;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    internal static ContentRef? ForRead(
        IContentStores? stores, string? storeId, Guid itemId, string? locale, int version, bool defaultForBlankLocale)
    {
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || version < 0)
            return null;

        // Version 0 with an explicit locale needs no backend, so it succeeds even without stores.
        if (version == 0 && !string.IsNullOrWhiteSpace(locale))
            return new ContentRef(storeId!, itemId, locale!, VersionSelector.Current);

        if (stores is null)
            return null;

        ContentBackend backend;
        try
        {
            // The null-forgiving operator only silences the compiler; a null result is still
            // caught below.
            backend = stores.Resolve(storeId!)!;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }

        if (backend is null)
            return null;

        var language = locale;
        if (string.IsNullOrWhiteSpace(language))
        {
            if (!defaultForBlankLocale)
                return null;

            // Blank locale falls back to the store's default only when asked; a store without one
            // gives null.
            language = backend.DefaultLocale;
            if (string.IsNullOrWhiteSpace(language))
                return null;
        }

        if (version == 0)
            return new ContentRef(storeId!, itemId, language!, VersionSelector.Current);

        try
        {
            // Only a persisted ordinal becomes a selector through the store's own mapping; a store
            // that rejects the ordinal yields null.
            return new ContentRef(storeId!, itemId, language!, backend.Editable.SelectorForPersistedVersion(version));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The write face's current-version defaulting rule: a specific version is direct, blank/zero resolves
    /// the highest existing PERSISTED ordinal through the store's own edit surface (the workbench's page-load
    /// convention - data-layer fact F10). None existing = null: the caller refuses the save, never an empty insert.</summary>
    internal static ContentRef? ForWrite(
        IContentStores? stores, string? storeId, Guid itemId, string? locale, int version, bool defaultForBlankLocale)
    {
        if (version > 0)
            return ForRead(stores, storeId, itemId, locale, version, defaultForBlankLocale);

        // Resolves the address at version 0 first so locale defaulting matches reads before the
        // highest version is sought.
        var address = ForRead(stores, storeId, itemId, locale, 0, defaultForBlankLocale);
        if (address is null)
            return null;

        try
        {
            var backend = stores!.Resolve(address.StoreId);
            var versions = backend?.Browse?.VersionsOf(address, address.Locale);
            if (backend is null || versions is null || versions.Count == 0)
                return null;

            var highest = 0;
            foreach (var entry in versions)
            {
                // An unversioned entry means the item has no ordinals, so the unversioned selector
                // is the write target at once.
                if (entry.Selector.IsUnversioned)
                    return address.WithVersion(VersionSelector.Unversioned);

                var ordinal = backend.Editable.PersistedVersionOf(entry.Selector);
                if (ordinal > highest)
                    highest = ordinal;
            }

            // Ordinals below 1 are never chosen. Example: persisted versions 1, 3, 2 pick 3; none
            // at all gives null and the save is refused.
            return highest < 1 ? null : address.WithVersion(backend.Editable.SelectorForPersistedVersion(highest));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return null;
        }
    }

    internal static bool IsRefusal(Exception? error) => error is ContentOperationRefusedException;
}
