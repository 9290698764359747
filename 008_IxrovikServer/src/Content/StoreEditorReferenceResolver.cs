using System.Linq;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Sites;

namespace Ixrovik.Server.Content;

/// <summary>
/// Answers the editor's item references with live state from the store the caller reads from
/// (the person's read route).
/// </summary>
internal sealed class StoreEditorReferenceResolver : IEditorReferenceResolver
{
    private readonly IContentStores _stores;

    public StoreEditorReferenceResolver(IContentStores stores)
    {
        _stores = stores ?? throw new ArgumentNullException(nameof(stores));
    }

    /// <summary>
    /// A store counts as present whenever its name resolves to an id, whether or not the caller's
    /// route can reach it.
    /// </summary>
    public bool HasDatabase(string storeName) => StoreIdOf(storeName) is not null;

    public EditorReferencedItem Resolve(string storeName, Guid itemId, string requested)
    {
        // An empty item id or unknown store name returns null before any route is resolved.
        if (itemId == Guid.Empty || StoreIdOf(storeName) is not { } storeId)
        {
            return null;
        }

        var backend = Routed(storeId);
        var browse = backend?.Browse;
        var locale = LocaleOf(backend, requested);
        // A "*" locale, or a backend without a default locale, yields no locale and so no item.
        if (browse is null || locale is null)
        {
            return null;
        }

        return Describe(
            browse,
            backend?.Media,
            new ContentRef(storeId, itemId, locale, VersionSelector.Current));
    }

    public EditorReferencedItem ResolveByPath(string storeName, string path, string requested)
    {
        if (string.IsNullOrWhiteSpace(path) || StoreIdOf(storeName) is not { } storeId)
        {
            return null;
        }

        var backend = Routed(storeId);
        var browse = backend?.Browse;
        var locale = LocaleOf(backend, requested);
        if (browse is null || locale is null)
        {
            return null;
        }

        ContentRef link;
        try
        {
            // The path is trimmed first so surrounding whitespace does not cause a miss.
            link = browse.Resolve(storeId, path.Trim(), locale);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
        {
            return null;
        }

        // A link that escaped the caller's store collapses to absent, same as every other miss.
        return link is not null && string.Equals(link.StoreId, storeId, StringComparison.Ordinal)
            ? Describe(browse, backend?.Media, new ContentRef(storeId, link.ItemId, locale, VersionSelector.Current))
            : null;
    }

    /// <remarks>
    /// Every site's start path: its root path without a trailing separator joined with its start
    /// item, with any trailing separator trimmed.
    /// </remarks>
    public IReadOnlyList<string> GetSiteStartPaths() =>
        AmbientSites.All
            .Where(site => site.RootPath is { Length: > 0 } && site.StartItem is { Length: > 0 })
            .Select(site => (site.RootPath.TrimEnd('/') + site.StartItem).TrimEnd('/'))
            .ToList();

    /// <summary>
    /// Describes the referenced item, and only that item: a description that comes back for
    /// another item or another store collapses to <c>null</c>.
    /// </summary>
    private static EditorReferencedItem Describe(IContentBrowse browse, IContentMedia media, ContentRef at)
    {
        ContentStub stub;
        try
        {
            stub = browse.Describe(at);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
        {
            return null;
        }

        // Matching both item id and store id keeps a redirected or substituted description from
        // being shown as the requested item.
        return stub is not null && stub.Reference.ItemId == at.ItemId
            && string.Equals(stub.Reference.StoreId, at.StoreId, StringComparison.Ordinal)
            ? ContractReferencedItems.Of(browse, media, stub)
            : null;
    }

    private ContentBackend Routed(string storeId)
    {
        try
        {
            // No route in scope yields null, which the callers treat as no backend.
            return PersonReadRoute.InScope(_stores)?.Resolve(storeId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
        {
            // A route that cannot resolve isn't an error to surface; the reference simply
            // resolves against nothing.
            return null;
        }
    }

    /// <summary>The requested locale wins (<c>*</c> names none); without one, the backend's
    /// default locale is used.</summary>
    private static string LocaleOf(ContentBackend backend, string locale)
    {
        if (!string.IsNullOrWhiteSpace(locale))
        {
            // Any non-blank locale other than "*" is passed through as given, without checking the
            // backend supports it.
            return locale == "*" ? null : locale;
        }

        var readLocale = backend?.DefaultLocale;
        return string.IsNullOrWhiteSpace(readLocale) ? null : readLocale;
    }

    /// <summary>
    /// Resolves a store name to its contract store id on the shared <see cref="IContentStores"/>;
    /// an unknown name resolves to no store.
    /// </summary>
    private string StoreIdOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Store name matching is whatever the shared stores apply; an unknown name returns null.
        return _stores.StoreNamed(name)?.Id;
    }
}
