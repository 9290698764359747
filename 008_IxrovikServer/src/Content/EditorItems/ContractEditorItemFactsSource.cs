using Ixrovik.ComponentProviders;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Content.Editor;
using Ixrovik.EditorModel;
using Ixrovik.Extensions.Identity;
using Ixrovik.Extensions.SystemFields;
using Ixrovik.Integrations;
using Ixrovik.Integrations.Kit;
using Ixrovik.Preview.Protocol;
using Ixrovik.Providers;
using Ixrovik.Security;
using Ixrovik.Server.ContentMounts;
using Ixrovik.Users;
using Ixrovik.Extensions.Attribution;

namespace Ixrovik.Server.Content.EditorItems;

/// <summary>
/// The contract-backed editor source (ADR-0035 Phase F slices 1-2, DD-2). Resolution is by the
/// editor host's own owning-store name through the CMS's own store descriptors
/// (<see cref="AccessRefs.StoreIdOf"/>) and the one handle through
/// <see cref="PersonReadRoute.ScopeAware"/> -- never a CMS-named store access point
/// or an assumption that the described store is a mounted provider (ADR-0028). Reads take no
/// ambient subject; the per-request scope (token-holder path) shapes them, and
/// <c>mayReadOwner</c> is the REST facts source's already-evaluated filter predicate (a person
/// face asking about an owner it may not read is outside the face's own surface).
/// </summary>
internal sealed class ContractEditorItemFactsSource : IEditorItemFactsSource, IEditorItemViewFactsSource
{
    /// <summary>
    /// Reads go through the scope-aware view built in the constructor, so every load is shaped by
    /// the per-request scope rather than by the raw stores that were passed in.
    /// </summary>
    private readonly IContentStores _stores;
    private readonly Func<ContentRef, bool>? _mayReadOwner;
    private readonly IEditorItemPolicy _policy;
    private readonly IEnumerable<IItemPropertyProvider> _propertyProviders;
    private readonly ITraceLog _traceLog;
    private readonly Func<string, IContentBrowse?>? _browseOf;
    private readonly IContentExtensions? _extensions;

    public ContractEditorItemFactsSource(IContentStores stores, IEditorItemPolicy policy,
        IEnumerable<IItemPropertyProvider> propertyProviders, ITraceLog traceLog,
        Func<ContentRef, bool>? mayReadOwner = null, Func<string, IContentBrowse?>? browseOf = null,
        IContentExtensions? extensions = null)
    {
        // The stores are checked here by hand because the ScopeAware wrap below would otherwise
        // receive null.
        ArgumentNullException.ThrowIfNull(stores);
        _extensions = extensions;
        _stores = PersonReadRoute.ScopeAware(stores);
        _mayReadOwner = mayReadOwner;
        _browseOf = browseOf;
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        // A null provider list becomes an empty sequence, so describing an item with no property
        // providers needs no null checks further down.
        _propertyProviders = propertyProviders ?? Enumerable.Empty<IItemPropertyProvider>();
        _traceLog = traceLog ?? throw new ArgumentNullException(nameof(traceLog));
    }

    public EditorItemSourceModel? GetItem(EditorItemSourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // When the request's store name does not resolve to a store id, the answer is "no item"
        // (null) and nothing is thrown.
        string? storeId = StoreIdOf(request.StoreId);
        if (storeId is null)
        {
            return null;
        }

        return Describe(storeId, request.ItemId, request.LanguageName, request.Version, request);
    }

    public EditorItemSourceModel Describe(ContentItemReference item, EditorItemSourceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unlike GetItem, this public overload promises a non-null model, so an unresolvable
        // store, or an item that fails to load, throws instead of returning null.
        string? storeId = StoreOf(item);
        return storeId is null
            ? throw new ArgumentNullException(nameof(item))
            : Describe(storeId, item.Id, item.Language ?? string.Empty, item.Version, request) ?? throw new ArgumentNullException(nameof(item));
    }

    /// <summary>
    /// State comes straight from the policy and does not need the item to load from any store.
    /// </summary>
    public EditorItemStateModel DescribeState(ContentItemReference item) => _policy.GetState(item);

    public EditorFieldSourceModel DescribeField(EditorFieldReference field)
    {
        var (facts, entry) = EntryOf(field);
        return facts.DescribeField(entry, field.Id);
    }

    public EditorFieldSourceModel DescribeFieldValueFacts(EditorFieldReference field)
    {
        var (facts, entry) = EntryOf(field);
        return facts.DescribeFieldValueFacts(entry, field.Id);
    }

    /// <summary>
    /// Store names are resolved against the scope-aware view, so a store this scope cannot see
    /// resolves to null, exactly like an unknown name.
    /// </summary>
    private string? StoreIdOf(string? name) => AccessRefs.StoreIdOf(_stores, name);

    // A reference names its store directly when it carries a store identity; otherwise the
    // CMS's own store-name vocabulary names it.
    private string? StoreOf(ContentItemReference? reference)
        => reference is null || reference.Id == Guid.Empty
            ? null
            : StoreIdOf(!string.IsNullOrWhiteSpace(reference.StoreId) ? reference.StoreId : reference.DatabaseName);

    /// <summary>
    /// A null field, an item with an empty id, an unknown store, or an entry that fails to load all
    /// end in the same ArgumentException.
    /// </summary>
    private (EditorItemFacts Facts, EditorItemFacts.Entry? Entry) EntryOf(EditorFieldReference? field)
    {
        string? storeId = field is null ? null : StoreOf(field.Item);
        var facts = Facts();
        // A null language is loaded as the empty string, which Stub then maps to the invariant
        // locale key.
        var entry = storeId is null ? null : facts.Load(storeId, field.Item.Id, field.Item.Language ?? string.Empty, field.Item.Version);
        return entry is null
            ? throw new ArgumentException("The editor field could not be resolved.", nameof(field))
            : (facts, entry);
    }

    // The same description as GetItem/Describe against the exact composed view version the
    // precise route describes (ADR-0035 slice 23): field and summary facts over THE version the
    // page is composed from, not over the newest version -- the premise that makes the
    // presentation-change banner true rather than a wrong equality. The view carries its own
    // reference; a store or item that differs from the request is treated as unresolved rather
    // than trusted (the orchestrator composed the request's own item).
    public EditorItemSourceModel? DescribeWithView(EditorItemSourceRequest request, EditingView view)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(view);
        string? storeId = StoreIdOf(request.StoreId);
        // The store and locale comparisons are ordinal, so a view whose locale differs only in
        // case from the request still counts as a mismatch and gives null.
        if (storeId is null
            || view.Reference.ItemId != request.ItemId
            || !string.Equals(view.Reference.StoreId, storeId, StringComparison.Ordinal)
            || !string.Equals(view.Reference.Locale, request.LanguageName, StringComparison.Ordinal))
        {
            return null;
        }

        return Describe(storeId, request.ItemId, request.LanguageName, request.Version, request, view);
    }

    // The two adapters' only contract inputs, over the contract's own machinery: a resolution
    // coordinate names one version through the store's own version identity (DD-1), so the
    // persisted version a contract version answers to is the one the describing store's edit
    // line names -- resolvable exactly when the version names one (too-new/too-old/dead types
    // and Moving selectors do not name one) -- and the visibility fact is the contract's own
    // publish/presentation path, never a fabricated timestamp. Read-only (ADR-0023): no publish
    // state is created or repaired on behalf of a reader.
    private EditorItemSourceModel? Describe(string storeId, Guid itemId, string locale, int version, EditorItemSourceRequest request, EditingView? view = null)
    {
        var facts = Facts();
        EditorItemFacts.Entry? entry;
        // Only the load runs under system access; the scope is disposed before Describe, so
        // building the model runs with the caller's own access.
        if (request.ResolveWithSystemAccess)
        {
            using var system = SystemContentScope.Enter();
            entry = facts.Load(storeId, itemId, locale ?? string.Empty, version);
        }
        else
        {
            entry = facts.Load(storeId, itemId, locale ?? string.Empty, version);
        }

        return entry is null ? null : facts.Describe(entry, request, view);
    }

    /// <summary>
    /// A new facts object is built on every call, so it holds no per-request state between calls.
    /// </summary>
    private EditorItemFacts Facts()
        => EditorItemFacts.OverContract(
            Stub,
            (string _) => (ISystemFieldsExtension?)null,
            _stores,
            _policy, _propertyProviders, _traceLog, _mayReadOwner,
            BrowseOf,
            (string storeId) => _stores.Resolve(storeId)?.Types,
            _extensions is null ? null : (string storeId) => _extensions.Of<INativeIdentityExtension>(storeId));

    /// <summary>
    /// The injected browse lookup takes precedence, and the store's own Browse is used only when
    /// that lookup is absent or returns null.
    /// </summary>
    private IContentBrowse? BrowseOf(string storeId) => _browseOf?.Invoke(storeId) ?? _stores.Resolve(storeId)?.Browse;

    // The editor-service role composed over the contract read, mapped to one consumer's own
    // shape at the edge: the exact version resolves through the store's own version identity --
    // too-new, dead, and too-old types name no version, so they resolve as unavailable and the
    // availability RULE stays in one place (EditorItemFacts), not per adapter -- while the newest
    // version resolves as the store's current edit line.
    private (ContentStub, int PersistedVersion)? Stub(string storeId, Guid itemId, string locale, int version)
    {
        var backend = _stores.Resolve(storeId);
        var browse = BrowseOf(storeId);
        if (backend is null || browse is null || itemId == Guid.Empty)
        {
            return null;
        }

        VersionSelector selector;
        try
        {
            // A version of zero or less asks for the current edit line, and a positive version
            // asks for that exact persisted version.
            selector = version > 0 ? backend.Editable.SelectorForPersistedVersion(version) : VersionSelector.Current;

            // An empty locale is sent as the invariant key, so "" and null both address invariant
            // content.
            string localeKey = string.IsNullOrEmpty(locale) ? "(invariant)" : locale;
            var stub = browse.Describe(new ContentRef(storeId, itemId, localeKey, selector));
            // If the browse answers with a different item or store, the result is treated as
            // unresolved rather than returned.
            if (stub is null || stub.Reference.ItemId != itemId
                || !string.Equals(stub.Reference.StoreId, storeId, StringComparison.Ordinal))
            {
                return null;
            }

            // A moving reference counts as persisted version 0; a negative persisted version means
            // the item is unavailable.
            int persisted = stub.Reference.Version.IsMoving ? 0 : backend.Editable.PersistedVersionOf(stub.Reference.Version);
            return persisted >= 0 ? (stub, persisted) : null;
        }
        catch (ArgumentException)
        {
            // The store's version identity cannot name this version (a future-oriented or dead
            // type): the item is unavailable for editing, exactly as the version identity says.
            return null;
        }
    }
}
