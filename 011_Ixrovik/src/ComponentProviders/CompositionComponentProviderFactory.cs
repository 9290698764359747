/*
 * Decides whether a page reference belongs to a store whose presentation is composed and, if so,
 * builds a CompositionComponentsProvider for it. ComposedStore bundles a store's composition and
 * browse services with its optional editable and thumbnail services, and is only created when the
 * registry's layout capability and the page-layout setting both allow composition. The factory
 * finds such a store by id through a lookup function, either built over the estate or injected. It
 * then maps the page's persisted version to a selector, describes the item through browse and
 * probes its presentation for a layout. Two small types carry the outcome of composed writes: a
 * stop exception holding completed receipts and a write paired with its receipt.
 */
using System;
using System.Collections.Generic;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Presentation;
using Ixrovik.Operations;
using Ixrovik.Providers;

namespace Ixrovik.ComponentProviders;

/// <summary>A store family whose presentation can be composed.</summary>
internal sealed class ComposedStore
{
    private ComposedStore(
        string storeId,
        IContentComposition composition,
        IContentBrowse browse,
        IEditableContent? editable,
        IThumbnailAddressExtension? thumbnails)
    {
        StoreId = string.IsNullOrWhiteSpace(storeId)
            ? throw new ArgumentException("A store id is required.", nameof(storeId))
            : storeId;
        Composition = composition ?? throw new ArgumentNullException(nameof(composition));
        Browse = browse ?? throw new ArgumentNullException(nameof(browse));
        Editable = editable;
        Thumbnails = thumbnails;
    }

    internal string StoreId { get; }

    internal IContentComposition Composition { get; }

    internal IContentBrowse Browse { get; }

    internal IEditableContent? Editable { get; }

    internal IThumbnailAddressExtension? Thumbnails { get; }

    /// <summary>
    /// Without an editable service only persisted version 0 is meaningful: 0 maps to Current, and
    /// any other value, for example 3, gives null, which makes the page unhandled.
    /// </summary>
    internal VersionSelector? SelectorFor(int persistedVersion) =>
        this.Editable is null
            ? persistedVersion == 0 ? VersionSelector.Current : null
            : this.Editable.SelectorForPersistedVersion(persistedVersion);

    /// <summary>
    /// Mirrors SelectorFor: a store without an editable service always reports version 0.
    /// </summary>
    internal int PersistedVersionOf(VersionSelector selector) =>
        this.Editable?.PersistedVersionOf(selector) ?? 0;

    /// <summary>
    /// Returns null rather than throwing for unusable input; composition! is sound because Composes
    /// has already rejected a null composition.
    /// </summary>
    internal static ComposedStore? Of(
        string storeId,
        ContentStoreRegistration? registration,
        IContentComposition? composition,
        IContentBrowse? browse,
        IEditableContent? editable,
        ContentPageLayouts? pageLayouts,
        IThumbnailAddressExtension? thumbnails) =>
        !string.IsNullOrWhiteSpace(storeId)
            && browse is not null
            && Composes(registration, pageLayouts, composition)
                ? new ComposedStore(storeId, composition!, browse, editable, thumbnails)
                : null;

    /// <summary>
    /// A page-layout setting declared by the editable service, when it implements the declaration
    /// interface and sets one, overrides the backend's own value.
    /// </summary>
    internal static ContentPageLayouts? PageLayoutsOf(ContentBackend backend) =>
        (backend.Editable as IContentBackendDeclaration)?.PageLayouts
            ?? backend.PageLayouts;

    /// <summary>
    /// The layout capability must be something other than None, and the layout setting must be
    /// exactly Composed.
    /// </summary>
    private static bool Composes(
        ContentStoreRegistration? registration,
        ContentPageLayouts? pageLayouts,
        IContentComposition? composition) =>
        registration is not null
            && composition is not null
            && registration.Capabilities.Layout != CapabilitySupport.None
            && pageLayouts == ContentPageLayouts.Composed;
}

/// <summary>
/// Provides composition presentation for a store family and the page it classifies.
/// </summary>
internal sealed class CompositionComponentProviderFactory : IReferenceComponentProviderFactory
{
    /// <summary>
    /// Maps a store id to its composed store, or null when the store cannot compose; Page calls it
    /// once per check.
    /// </summary>
    private readonly Func<string, ComposedStore?> _storeOf;

    /// <summary>Production constructor: resolve the composing store out of the estate.</summary>
    public CompositionComponentProviderFactory(
        IContentStores stores,
        IContentStoreRegistry registry,
        IContentExtensions extensions) =>
        this._storeOf = storeId => stores is not null && registry is not null
            ? PersonReadRoute.Resolve(stores, storeId) is { } backend
                ? ComposedStore.Of(
                    storeId,
                    registry.Find(storeId),
                    backend.Composition,
                    backend.Browse,
                    backend.Editable,
                    backend.PageLayouts,
                    extensions?.Of<IThumbnailAddressExtension>(storeId))
                : null
            : null;

    /// <summary>Injection constructor for tests.</summary>
    internal CompositionComponentProviderFactory(Func<string, ComposedStore?> storeOf) =>
        this._storeOf = storeOf ?? throw new ArgumentNullException(nameof(storeOf));

    /// <summary>
    /// Binds a factory to a single store: only an ordinal, case-sensitive match on its id resolves,
    /// and every other id gives null.
    /// </summary>
    internal static CompositionComponentProviderFactory? Over(ComposedStore? store) =>
        store is null
            ? null
            : new CompositionComponentProviderFactory(
                id => string.Equals(id, store.StoreId, StringComparison.Ordinal) ? store : null);

    /// <summary>Whether the reference names a live page of a composed family.</summary>
    public bool CanHandle(ContentItemReference pageItem) => this.Page(pageItem).HasValue;

    /// <summary>Creates the composition provider for the page.</summary>
    public IComponentsProvider? CreateProvider(ContentItemReference pageItem)
    {
        // Repeats the whole lookup done by CanHandle; pageItem! below is sound because Page
        // returns null for a null reference.
        var page = this.Page(pageItem);
        return page is { } resolved
            ? new CompositionComponentsProvider(
                resolved.Store,
                resolved.Reference,
                resolved.Stub,
                pageItem!.Version)
            : null;
    }

    private (ComposedStore Store, ContentRef Reference, ContentStub Stub)? Page(ContentItemReference? pageItem)
    {
        // An empty id, a blank store id or a blank language is declined before any store lookup.
        if (pageItem is null || pageItem.Id == Guid.Empty
            || string.IsNullOrWhiteSpace(pageItem.StoreId)
            || string.IsNullOrWhiteSpace(pageItem.Language))
        {
            return null;
        }
        var store = this._storeOf(pageItem.StoreId);
        if (store is null)
        {
            return null;
        }

        VersionSelector? selector;
        // Only argument, invalid-operation and not-supported failures count as "no such version";
        // any other exception propagates.
        try
        {
            selector = store.SelectorFor(pageItem.Version);
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException or NotSupportedException)
        {
            return null;
        }

        if (selector is null)
        {
            return null;
        }

        var reference = new ContentRef(store.StoreId, pageItem.Id, pageItem.Language, selector);
        // Media items, items whose place is not an address, and descriptions that resolve to
        // another item id or store are all declined, so only the requested page itself is
        // accepted.
        var stub = store.Browse.Describe(reference);
        if (stub is null || stub.IsMediaItem || !stub.PlaceIsAddress
            || stub.Reference.ItemId != pageItem.Id
            || !string.Equals(stub.Reference.StoreId, store.StoreId, StringComparison.Ordinal))
        {
            return null;
        }

        // Cheap presentation probe — enough to decline a specialist backend's
        // page without resolving its placements.
        return store.Browse.PresentationOf(stub.Reference)?.HasLayout == true
            ? (store, stub.Reference, stub)
            : null;
    }
}

/// <summary>Raised when a visitor asked the family to STOP after a prefix succeeded.</summary>
internal sealed class ComposedStepStoppedException : InvalidOperationException
{
    /// <summary>
    /// Completed lists the receipts of the steps that succeeded before the stop and must not be
    /// null.
    /// </summary>
    internal ComposedStepStoppedException(
        string message,
        IReadOnlyList<ContractHistoryEnvelope> completed)
        : base(message) =>
        this.Completed = completed ?? throw new ArgumentNullException(nameof(completed));

    internal IReadOnlyList<ContractHistoryEnvelope> Completed { get; }
}

/// <summary>An author-origin write stamped onto its audit/history receipt.</summary>
internal sealed class ComposedComponentWrite
{
    /// <summary>
    /// Only the receipt is required; the revision the write was fenced on and the history note are
    /// optional and stay null when omitted.
    /// </summary>
    internal ComposedComponentWrite(
        PlacedComponent placement,
        ContractHistoryEnvelope receipt,
        RevisionToken? fencedOn = null,
        CompositionHistory? note = null)
    {
        this.Placement = placement;
        this.Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
        this.FencedOn = fencedOn;
        this.Note = note;
    }

    internal PlacedComponent Placement { get; }

    internal ContractHistoryEnvelope Receipt { get; }

    internal RevisionToken? FencedOn { get; }

    internal CompositionHistory? Note { get; }
}
