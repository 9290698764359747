using System.Collections.Concurrent;
using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.Operations;
using Ixrovik.Sites;

namespace Ixrovik.Server.Content;

/// <summary>
/// The session's read-only <see cref="IEditorReferenceResolver"/>, over the ONE
/// <see cref="RequestContentReadOperation"/> and ONE per-request
/// <see cref="RequestItemReads"/>.
///
/// Referenced items resolve by id or by path through the same read-only item
/// gateway as every other consumer, only against a store the operation serves,
/// and only when the subject may read the item. Results are cached per
/// resolver by <c>(store, id or path, locale)</c>.
/// </summary>
internal sealed class RequestEditorReferenceResolver : IEditorReferenceResolver
{
    private readonly RequestContentReadOperation _owner;
    private readonly RequestItemReads _reads;
    private readonly IReadOnlyList<SiteDescriptor> _sites;
    private readonly ConcurrentDictionary<(string Db, Guid Id, string? Locale), EditorReferencedItem?> _byId = new();
    private readonly ConcurrentDictionary<(string Db, string Path, string? Locale), EditorReferencedItem?> _byPath = new();
    private IReadOnlyList<string>? _startPaths;
    private readonly Ixrovik.Security.ContentSubject? _subject;

    public RequestEditorReferenceResolver(
        RequestContentReadOperation owner,
        RequestItemReads reads,
        IReadOnlyList<SiteDescriptor> sites,
        Ixrovik.Security.ContentSubject? subject = null)
    {
        _owner = owner;
        _reads = reads;
        _sites = sites;
        _subject = subject;
    }

    /// <summary>
    /// A reference resolves only through a store served in the session: a
    /// registration under the exact name, else the store id that name maps to
    /// when that store is registered too.
    /// </summary>
    public bool HasDatabase(string storeId) => StoreIdOf(storeId) is not null;

    public EditorReferencedItem? Resolve(string storeId, Guid id, string? locale) =>
        StoreIdOf(storeId) is { } stable
        ? _byId.GetOrAdd((stable, id, locale), key => Describe(key.Db, _reads.Item(key.Db, key.Id, key.Locale, null)))
        : null;

    public EditorReferencedItem? ResolveByPath(string storeId, string path, string? locale) =>
        StoreIdOf(storeId) is { } stable
        ? _byPath.GetOrAdd((stable, path ?? string.Empty, locale), key => Describe(key.Db, _reads.ItemByPath(key.Db, key.Path, key.Locale)))
        : null;

    public IReadOnlyList<string> GetSiteStartPaths()
    {
        // Reading the registrations first lets a disposed operation fail here, before the start
        // paths are worked out or served from the cache.
        _ = _owner.Registrations; // lifetime discipline
        // Worked out once per resolver and cached, so sites added later are not seen. A site
        // counts only with a root path, a start item and a start path this subject can resolve.
        // Trailing slashes are trimmed before de-duplicating, so "/home/" and "/home" yield a
        // single "/home".
        return _startPaths ??= _sites
            .Where(site => !string.IsNullOrEmpty(site.RootPath)
                && !string.IsNullOrEmpty(site.StartItem)
                && ResolveByPath(site.ContentDatabaseName, site.StartPath, site.Language) is not null)
            .Select(site => site.StartPath.TrimEnd('/'))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Project a per-store read into the editor's descriptor — only through
    /// its <em>own</em> read-only contract (a store without one yields nothing;
    /// a mismatched store is refused).
    /// </summary>
    private EditorReferencedItem? Describe(string storeId, ContentItemDescriptor? item)
    {
        // An item read from another store, or one this subject may not read, is dropped. Only an
        // explicit true from MayReadPair lets it through; false and null both refuse.
        if (item is null || !string.Equals(item.StoreId, storeId, StringComparison.Ordinal)
            || ContractAccess.MayReadPair(storeId, item.Id, item.LanguageName, _subject) != true)
        {
            return null;
        }

        var browse = RequestEditorContentReadOperationFactory.Operation.BrowseOf(_owner.FindRegistration, _owner.Stores, storeId);
        if (browse is null)
        {
            return null;
        }

        // An empty language is carried as "(invariant)", the same tag LocaleOf uses for an
        // exact-id read.
        var locale = string.IsNullOrEmpty(item.LanguageName) ? "(invariant)" : item.LanguageName;

        return ContractReferencedItems.Of(
            browse,
            item.IsMediaItem ? MediaOf(storeId, browse) : null,
            new ContentRef(storeId, item.Id, locale, VersionSelector.Current),
            item.Name,
            item.DisplayName,
            item.Path,
            item.IsMediaItem);
    }

    /// <summary>
    /// The registration's own <see cref="IContentMedia"/> when it declares one,
    /// else the served store's media — but only while that store's browse is the
    /// very one the item was read through.
    /// </summary>
    private IContentMedia? MediaOf(string storeId, IContentBrowse browse)
    {
        try
        {
            if (_owner.FindRegistration(storeId)?.GetCapability<IContentMedia>() is { } owned)
            {
                return owned;
            }

            var served = _owner.Stores.Resolve(storeId);
            // The served store's media is used only when its browse is the same instance the item
            // was read through, so media never comes from a different store view.
            return served is not null && ReferenceEquals(served.Browse, browse) ? served.Media : null;
        }
        catch (Exception error) when (error is not ObjectDisposedException and not OperationCanceledException)
        {
            return null;
        }
    }

    private string? StoreIdOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // An exact registration name wins over the name-to-id mapping.
        if (_owner.FindRegistration(name) is not null)
        {
            return name;
        }

        var local = ContractBrowseTree.StoreIdNamed(name);
        // A mapped id counts only when that id is registered in this operation too.
        return local is not null && _owner.FindRegistration(local) is not null ? local : null;
    }
}
