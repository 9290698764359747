using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Operations;

namespace Ixrovik.Ai;

/// <summary>
/// The contract-only reads that per-request agent tools build their
/// answers from. Every read goes through the one store the coordinate
/// names, never through a second path wired beside it.
/// </summary>
public static class ContractAgentReads
{
    /// <summary>
    /// The default page size that a link read asks for.
    /// </summary>
    public const int MaxLinkItems = 1000;

    /// <summary>
    /// The registry that a request is answered against. A host that has its
    /// own registry (a test's, a tools host's) may assign this.
    /// </summary>
    public static IContentStores Stores
    {
        // The registry is located once through LocatedOnce. Assigning it replaces the registry for
        // every later read in this class.
        get => Registry.Value;
        set => Registry.Value = value;
    }

    /// <summary>
    /// Whether contract reads are published for this store.
    /// </summary>
    public static bool StorePublishesBrowse(string storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return false;
        }

        return Backend(storeId)?.Browse != null;
    }

    /// <summary>
    /// The id of the registered store with this name, resolved through the
    /// registry (<see cref="IContentStores.StoreNamed"/>). Null where the name
    /// names no registered store, or the store could not answer.
    /// </summary>
    public static string? StoreIdNamed(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        try
        {
            // StoreNamed may throw for a broken store; the catch below turns that into null.
            return Stores?.StoreNamed(name)?.Id;
        }
        catch (Exception)
        {
            // A broken registered store is the answerless case.
            return null;
        }
    }


    /// <summary>
    /// The one item at this coordinate, asked through the store's own contract.
    /// Null where no item is there (or its version could not be named).
    /// </summary>
    public static AgentItemRow? Describe(string storeId, Guid itemId, string locale, int version = 0)
    {
        var reference = ReferenceFor(storeId, itemId, locale, version, out var backend, out var browse);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        return RowFor(browse.Describe(reference), backend);
    }

    /// <summary>
    /// Every child of the parent at this coordinate, each in the same shape
    /// <see cref="Describe"/> gives it, without descending. Asked through
    /// <see cref="ContractBrowseTree.ListedBelowBoundedAsync"/>.
    /// Null when no parent is there, the listing is unpublished, or the read
    /// was not complete: an empty list is a leaf.
    /// </summary>
    public static async Task<IReadOnlyList<AgentItemRow>?> ChildrenAsync(string storeId, Guid parentId, string locale, int version, CancellationToken cancellationToken = default)
    {
        var reference = ReferenceFor(storeId, parentId, locale, version, out var backend, out var browse);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        var read = await Operations.ContractBrowseTree.ListedBelowBoundedAsync(browse, reference, cancellationToken).ConfigureAwait(false);
        // An incomplete listing is treated as no answer. Returning its partial rows would look the
        // same as a smaller set of children.
        if (read is null || !read.IsComplete)
        {
            // Unpublished listing or a truncated/unsettled read.
            return null;
        }

        var stubs = read.Rows;
        var rows = new List<AgentItemRow>(stubs.Count);
        foreach (var stub in stubs)
        {
            var row = RowFor(stub, backend);
            if (row is null)
            {
                // Every row the provider names, or none.
                return null;
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// The item at this path. Null where no such item is held.
    /// </summary>
    public static AgentItemRow? ResolvePath(string storeId, string path, string locale)
    {
        return ResolvePath(storeId, path, locale, out _);
    }

    /// <summary>
    /// The same, keeping the contract's own refusal when the answer is null.
    /// </summary>
    public static AgentItemRow? ResolvePath(string storeId, string path, string locale, out ContentPathRefusal? refusal)
    {
        var reference = ReferenceForPath(storeId, path, locale, out var backend, out var browse, out refusal);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        return RowFor(browse.Describe(reference), backend);
    }

    /// <summary>
    /// Everything that refers to this item, as one bounded page.
    /// <paramref name="maxItems"/> is the page this call is asked for.
    /// </summary>
    /// <returns>Null where the item cannot be addressed or the answer never settled.</returns>
    public static Task<AgentLinkAnswer?> ReferrersOfAsync(string storeId, Guid itemId, string locale, int version, int maxItems = MaxLinkItems, CancellationToken cancellationToken = default)
    {
        return LinksFromAsync(storeId, itemId, locale, version, ContentLinkDirection.Referrers, maxItems, cancellationToken);
    }

    /// <summary>
    /// Everything this item itself refers to — each one a coordinate in its
    /// own store, not always this store. <paramref name="maxItems"/> is the
    /// page this call is asked for.
    /// </summary>
    public static Task<AgentLinkAnswer?> ReferencesOfAsync(string storeId, Guid itemId, string locale, int version, int maxItems = MaxLinkItems, CancellationToken cancellationToken = default)
    {
        return LinksFromAsync(storeId, itemId, locale, version, ContentLinkDirection.References, maxItems, cancellationToken);
    }

    /// <summary>
    /// The one item at this exact coordinate, and only that one: every part of
    /// the answer is checked against what was asked. The version is exact,
    /// never resolved to current.
    /// </summary>
    public static AgentItemRow? ExactItem(string store, Guid itemId, string locale, int version)
    {
        var row = Describe(store, itemId, locale, version);
        // Each part of the answer is compared ordinally with what was asked. A provider that
        // redirects to another item, version, store or locale gives null rather than the wrong
        // row.
        if (row is null
            || row.Id != itemId
            || row.Version != version
            || !string.Equals(row.StoreId, store, StringComparison.Ordinal)
            || !string.Equals(row.Locale, locale, StringComparison.Ordinal))
        {
            return null;
        }

        return row;
    }

    /// <summary>
    /// The same, from how the item was named: its id when it parses as one,
    /// its path when it does not.
    /// </summary>
    public static AgentItemRow? ExactItemByIdOrPath(string store, string identifier, string locale, int version)
    {
        return ExactItemByIdOrPath(store, identifier, locale, version, out _);
    }

    /// <summary>
    /// The same, keeping the contract's own refusal when a path did not resolve.
    /// </summary>
    public static AgentItemRow? ExactItemByIdOrPath(string store, string identifier, string locale, int version, out ContentPathRefusal? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        // Braces around a GUID are stripped before parsing, so "{guid}" is read as an id. When the
        // text is not a GUID, the path lookup is given the untrimmed identifier.
        var trimmed = identifier.Trim().Trim('{', '}');
        if (Guid.TryParse(trimmed, out var id))
        {
            return ExactItem(store, id, locale, version);
        }

        // A path, resolved through this store's own contract.
        var reference = ResolveReference(store, identifier, locale, out refusal);
        return reference is null ? null : ExactItem(store, reference.ItemId, locale, version);
    }

    /// <summary>
    /// The not-found message, with the contract's own reason appended when it gave one.
    /// </summary>
    public static string NotFound(string message, ContentPathRefusal? refusal)
    {
        return refusal is null ? message : $"{message} ({refusal.Message})";
    }

    /// <summary>
    /// The current version of this item in the store's default locale, read
    /// through that store's own contract only.
    /// </summary>
    public static AgentItemRow? ItemById(string store, Guid itemId)
    {
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty)
        {
            return null;
        }

        var backend = Backend(store);
        var browse = backend?.Browse;
        var locale = backend?.DefaultLocale;
        if (backend is null || browse is null || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        var reference = new ContentRef(store, itemId, locale!, VersionSelector.Current);
        var row = RowFor(browse.Describe(reference), backend);

        // The locale is not compared here, because the default locale was chosen inside this
        // method and not by the caller.
        if (row is null || row.Id != itemId || !string.Equals(row.StoreId, store, StringComparison.Ordinal))
        {
            return null;
        }

        return row;
    }

    /// <summary>
    /// The same, from how an item was named: its id when it parses as one,
    /// its path when it does not.
    /// </summary>
    public static AgentItemRow? ItemByIdOrPath(string store, string identifier)
    {
        return ItemByIdOrPath(store, identifier, out _);
    }

    /// <summary>
    /// The same, keeping the contract's own refusal when a path did not resolve.
    /// </summary>
    public static AgentItemRow? ItemByIdOrPath(string store, string identifier, out ContentPathRefusal? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        var trimmed = identifier.Trim().Trim('{', '}');
        if (Guid.TryParse(trimmed, out var id))
        {
            return ItemById(store, id);
        }

        // A path is only ever resolved against this store's own contract, in its default locale.
        var reference = ResolveReference(store, identifier, Backend(store ?? string.Empty)?.DefaultLocale, out refusal);
        // The path only supplies the id. The row itself comes from ItemById, so the current
        // version and the default-locale checks apply to it too.
        return reference is null ? null : ItemById(store, reference.ItemId);
    }

    /// <summary>
    /// The canonical value of one named field on this item.
    /// </summary>
    public static string? FieldValueOf(string store, Guid itemId, string locale, int? version, string fieldName)
    {
        return FieldOf(store, itemId, locale, version, fieldName)?.CanonicalValue;
    }

    /// <summary>
    /// The same read, keeping the typed <see cref="FieldValue"/>.
    /// Null for every reason <see cref="FieldValueOf"/>'s own is.
    /// </summary>
    public static FieldValue? FieldOf(string store, Guid itemId, string locale, int? version, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return null;
        }

        var reference = LookupReferenceFor(store, itemId, locale, version, out _, out var browse);
        return reference is null || browse is null ? null : browse.FieldValueOf(reference, fieldName);
    }

    /// <summary>
    /// The fields of this item that the listing asks for.
    /// </summary>
    /// <returns>
    /// The provider's answer, in its own order. Null where no listing was given,
    /// the item could not be addressed, or the read faulted.
    /// </returns>
    public static IReadOnlyList<FieldValue>? FieldsOf(string store, Guid itemId, string locale, int version, ContentFieldListing? listing)
    {
        if (listing is null)
        {
            return null;
        }

        var reference = ReferenceFor(store, itemId, locale, version, out _, out var browse);
        if (reference is null || browse is null)
        {
            return null;
        }

        try
        {
            return browse.FieldsOf(reference, listing);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// One field on this item, by its id. Null for the same reasons
    /// <see cref="FieldOf"/>'s own is.
    /// </summary>
    public static FieldValue? FieldById(string store, Guid itemId, string locale, int? version, Guid fieldId)
    {
        if (fieldId == Guid.Empty)
        {
            return null;
        }

        var reference = LookupReferenceFor(store, itemId, locale, version, out _, out var browse);
        return reference is null || browse is null ? null : browse.FieldValueById(reference, fieldId);
    }

    /// <summary>
    /// Turns a reference a field holds back into the target item's coordinate
    /// in this same store, in the given language.
    /// </summary>
    /// <returns>Null where the reference does not resolve to an item in this store, or the read faulted.</returns>
    public static ContentRef? ResolveReference(string store, ContentReferenceValue? reference, string locale)
    {
        // "*" names no single language, so it cannot turn a reference into one coordinate.
        if (string.IsNullOrWhiteSpace(store) || reference is null || string.IsNullOrWhiteSpace(locale) || string.Equals(locale, "*", StringComparison.Ordinal))
        {
            return null;
        }

        var browse = Backend(store)?.Browse;
        if (browse is null)
        {
            return null;
        }

        ContentRef? resolved;
        try
        {
            resolved = browse.ResolveReference(reference, locale);
        }
        catch (Exception)
        {
            return null;
        }

        // A reference that resolves into another store is dropped, so the answer always addresses
        // this store.
        return resolved is not null && string.Equals(resolved.StoreId, store, StringComparison.Ordinal) ? resolved : null;
    }

    /// <summary>
    /// The presentation of this item, as its store's contract describes it.
    /// </summary>
    public static ContentPresentation? PresentationOf(string store, Guid itemId, string locale, int? version)
    {
        var reference = LookupReferenceFor(store, itemId, locale, version, out _, out var browse);
        return reference is not null && browse is not null ? browse.PresentationOf(reference) : null;
    }

    /// <summary>
    /// The kinds of item that may be inserted under this container.
    /// </summary>
    public static IReadOnlyList<ContentBrowseInsertOption>? InsertOptionsOf(string store, Guid parentId, string locale, int? version)
    {
        var reference = LookupReferenceFor(store, parentId, locale, version, out _, out var browse);
        return reference is not null && browse is not null ? browse.InsertOptionsOf(reference) : null;
    }

    /// <summary>
    /// The ids of every ancestor of this item, nearest first — the contract's own
    /// parent chain, read in the store's default locale.
    /// </summary>
    /// <returns>
    /// Null where the item could not be asked of this contract at all, or the
    /// contract gave no ancestor chain.
    /// </returns>
    public static IReadOnlyList<Guid>? AncestorIdsOf(string store, Guid itemId)
    {
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty)
        {
            return null;
        }

        var backend = Backend(store);
        var browse = backend?.Browse;
        var locale = backend?.DefaultLocale;
        if (browse is null || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        var reference = new ContentRef(store, itemId, locale, VersionSelector.Current);
        var ancestors = browse.Ancestors(reference);
        if (ancestors is null)
        {
            return null;
        }

        var ids = new List<Guid>(ancestors.Count);
        // The contract's chain is walked from its last entry back to its first, so "nearest first"
        // holds only if the contract lists the chain root first. Entries equal to the item itself,
        // and Guid.Empty, are dropped.
        for (var i = ancestors.Count - 1; i >= 0; i--)
        {
            var candidate = ancestors[i].Reference.ItemId;
            // Dropping the item's own id keeps IsAtOrBelow from counting the item as its own
            // ancestor. That case is answered earlier by the equality test.
            if (candidate != Guid.Empty && candidate != itemId)
            {
                ids.Add(candidate);
            }
        }

        return ids;
    }

    /// <summary>
    /// Whether this item is the given subtree root or sits under it, asked
    /// through <see cref="AncestorIdsOf"/>.
    /// </summary>
    /// <returns>
    /// True/false for a decided answer; null where the item could not be asked
    /// of this contract — never a guess at "outside the bound".
    /// </returns>
    public static bool? IsAtOrBelow(string store, Guid itemId, Guid ancestorId)
    {
        if (itemId == Guid.Empty || ancestorId == Guid.Empty)
        {
            return null;
        }

        // An item is treated as at or below itself without asking the contract. So this returns
        // true even for an item the store does not hold.
        if (itemId == ancestorId)
        {
            return true;
        }

        var ancestors = AncestorIdsOf(store, itemId);
        // A null chain means the question could not be asked. It must stay null and not become
        // false, or an unreadable item would look like it sits outside the bound.
        if (ancestors is null)
        {
            return null;
        }

        foreach (var candidate in ancestors)
        {
            if (candidate == ancestorId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every language this item exists in, asked of the store's contract.
    /// </summary>
    public static IReadOnlyList<string>? LocalesOf(string store, Guid itemId)
    {
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty)
        {
            return null;
        }

        return Backend(store)?.Browse?.LocalesOf(store, itemId);
    }

    /// <summary>
    /// Every persisted version number of this item in this locale, as the
    /// contract lists them, each named through the store's editable arm.
    /// </summary>
    /// <returns>Null where the item could not be asked of this contract at all, or a version's number could not be read.</returns>
    public static IReadOnlyList<int>? VersionNumbersOf(string store, Guid itemId, string locale)
    {
        var reference = LookupReferenceFor(store, itemId, locale, null, out var backend, out var browse);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        // The locale comes from the built reference, so it is the one asked for and never "*",
        // which LookupReferenceFor refuses.
        var versions = browse.VersionsOf(reference, reference.Locale);
        if (versions is null)
        {
            return null;
        }

        var numbers = new List<int>(versions.Count);
        foreach (var candidate in versions)
        {
            try
            {
                // Every version must map to a persisted number. One that cannot fails the whole
                // list, so a caller never gets a silently shortened history.
                numbers.Add(backend.Editable.PersistedVersionOf(candidate.Selector));
            }
            catch (Exception)
            {
                // A version the editable arm can no longer name: this contract
                // cannot answer exactly.
                return null;
            }
        }

        return numbers;
    }

    /// <summary>
    /// The id of the item this item's publishing is attributed to, asked of the
    /// contract (<see cref="IContentBrowse.PublishingOwnerOf"/>).
    /// </summary>
    /// <returns>
    /// Null where no contract is published, the item could not be addressed,
    /// the provider has no such answer, or the read faulted.
    /// </returns>
    public static Guid? PublishingOwnerIdOf(string store, Guid itemId, string locale, int version)
    {
        var reference = ReferenceFor(store, itemId, locale, version, out _, out var browse);
        if (reference is null || browse is null)
        {
            return null;
        }

        try
        {
            var owner = browse.PublishingOwnerOf(reference);
            return owner?.ItemId;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The type of this item's current version, asked through its store's
    /// contract (<see cref="IContentTypes.DescribeTypeOf"/>).
    /// </summary>
    /// <returns>Null where no contract is published, the item could not be asked of, or the provider has no such answer.</returns>
    public static ContentTypeView? TypeOf(string store, Guid itemId, string locale)
    {
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        var types = Backend(store)?.Types;
        if (types is null)
        {
            return null;
        }

        var reference = new ContentRef(store, itemId, locale, VersionSelector.Current);
        return types.DescribeTypeOf(reference);
    }

    /// <summary>
    /// One type, by its contract key (<see cref="IContentTypes.DescribeType"/>).
    /// A type's native id goes through <see cref="TypeById"/> instead.
    /// </summary>
    public static ContentTypeView? TypeByKey(string store, string typeKey)
    {
        if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(typeKey))
        {
            return null;
        }

        return Backend(store)?.Types?.DescribeType(store, typeKey);
    }

    /// <summary>
    /// One type, by its native provider id: the id is turned into the
    /// contract's key for it, which is then described.
    /// </summary>
    /// <param name="store">The store to ask.</param>
    /// <returns>
    /// The type, or null where no contract is published, the provider names
    /// no type for this id, or the read faulted.
    /// </returns>
    public static ContentTypeView? TypeById(string store, Guid nativeTypeId)
    {
        if (string.IsNullOrWhiteSpace(store) || nativeTypeId == Guid.Empty)
        {
            return null;
        }

        try
        {
            var types = Backend(store)?.Types;
            var key = types?.TypeKeyOf(store, nativeTypeId);
            // A provider that names no key for the id gives null without a second call.
            return key is null ? null : types?.DescribeType(store, key);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether this store publishes a types contract at all.
    /// </summary>
    public static bool StorePublishesTypes(string store)
    {
        return !string.IsNullOrWhiteSpace(store) && Backend(store)?.Types is not null;
    }

    /// <summary>
    /// Whether this store's listing reaches whole subtrees. False where the
    /// store has no backend or the contract faulted.
    /// </summary>
    internal static bool ListsInPages(string store)
    {
        try
        {
            var backend = ReadBackend(store);
            // Only MaterializableSubtree counts as true. Any other reach, or no backend at all, is
            // false.
            return backend?.ListingReach == ContentListingReach.MaterializableSubtree;
        }
        catch (Exception)
        {
            // A contract failure settles nothing; the answer stays false.
            return false;
        }
    }

    /// <summary>
    /// Whether the provider says this type is a member of the well-known type.
    /// False where the provider cannot answer.
    /// </summary>
    public static bool IsOfWellKnownType(string store, string typeKey, ContentWellKnownType wellKnown)
    {
        if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(typeKey))
        {
            return false;
        }

        try
        {
            return Backend(store)?.Types?.IsOfWellKnownType(store, typeKey, wellKnown) ?? false;
        }
        catch (Exception)
        {
            // A provider that cannot answer this is not a membership claim.
            return false;
        }
    }

    /// <summary>
    /// The provider's own key for the type with this native id. Null where no
    /// contract is published or the read faulted.
    /// </summary>
    public static string? KeyOf(string store, Guid nativeTypeId)
    {
        if (string.IsNullOrWhiteSpace(store) || nativeTypeId == Guid.Empty)
        {
            return null;
        }

        try
        {
            return Backend(store)?.Types?.TypeKeyOf(store, nativeTypeId);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The item at one coordinate: the exact version when <c>version</c> names one,
    /// otherwise the item the store addresses for version 0, checked against the
    /// item, store and locale asked for. Null where the coordinate cannot be built
    /// or the provider names a different item.
    /// </summary>
    public static AgentItemRow? ExactParent(string store, Guid itemId, string locale, int version)
    {
        // Only a positive version goes through the fully checked ExactItem path. Zero asks for
        // whatever the store addresses for version 0, which may be a moving label and not a
        // number.
        if (version > 0)
        {
            return ExactItem(store, itemId, locale, version);
        }

        var reference = ReferenceFor(store, itemId, locale, 0, out var backend, out var browse);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        ContentStub stub;
        try
        {
            stub = browse.Describe(reference);
        }
        catch (Exception)
        {
            return null;
        }

        // This checks the item, store and locale, but not the version, because version 0 does not
        // pin one.
        if (stub is null
            || stub.Reference.ItemId != itemId
            || !string.Equals(stub.Reference.StoreId, store, StringComparison.Ordinal)
            || !string.Equals(stub.Reference.Locale, locale, StringComparison.Ordinal))
        {
            return null;
        }

        // Moving "latest" is a label here, not a persisted number.
        return stub.Reference.Version.IsMoving
            ? new AgentItemRow(stub, 0)
            : RowFor(stub, backend);
    }

    // ------- editing views -------

    /// <summary>
    /// The item at this coordinate, opened for editing with the default options:
    /// <paramref name="version"/> when one was asked for, otherwise whatever the
    /// store addresses for version 0.
    /// </summary>
    public static Task<AgentEditingView?> EditingViewOf(string store, Guid itemId, string locale, int version, CancellationToken cancellationToken = default)
    {
        return EditingViewOf(store, itemId, locale, version, EditingViewOptions.Default, cancellationToken);
    }

    /// <remarks>
    /// <paramref name="options"/> carries the caller's own reading intent.
    /// </remarks>
    public static async Task<AgentEditingView?> EditingViewOf(string store, Guid itemId, string locale, int version, EditingViewOptions options, CancellationToken cancellationToken = default)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // "*" is rejected because an editing view must name one concrete locale.
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || version < 0 || string.Equals(locale, "*", StringComparison.Ordinal))
        {
            return null;
        }

        var backend = Backend(store);
        if (backend is null)
        {
            return null;
        }

        ContentRef reference;
        try
        {
            // The version is turned into a selector before loading. A number the editable arm
            // cannot name gives null here, not a refusal.
            reference = new ContentRef(store, itemId, locale, backend.Editable.SelectorForPersistedVersion(version));
        }
        catch (Exception)
        {
            return null;
        }

        EditingView view;
        int resolvedVersion;
        bool savesOnContract;
        try
        {
            view = await backend.Editable.LoadForEditingAsync(reference, options, cancellationToken).ConfigureAwait(false);
        }
        catch (ContentWriteException error)
        {
            // A provider that cannot edit this coordinate gets a refused view with a reason rather
            // than null. That lets callers tell "not editable" apart from "not there".
            return AgentEditingView.Refused("The provider has no editable view for this coordinate: " + error.Message);
        }
        catch (NotSupportedException error)
        {
            // A provider with no editable arm at all says so by faulting here.
            return AgentEditingView.Refused("The provider has no editable view for this coordinate: " + error.Message);
        }

        if (view is null)
        {
            return null;
        }

        try
        {
            // The loaded view's own version is read back, because for version 0 the provider
            // chooses it.
            resolvedVersion = backend.Editable.PersistedVersionOf(view.Reference.Version);
        }
        catch (Exception)
        {
            return null;
        }

        if (view.Reference.ItemId != itemId
            || !string.Equals(view.Reference.StoreId, store, StringComparison.Ordinal)
            || !string.Equals(view.Reference.Locale, locale, StringComparison.Ordinal)
            || (version > 0 && resolvedVersion != version))
        {
            return null;
        }

        // The save route is decided per backend, not per item. Every view from one store carries
        // the same flag.
        savesOnContract = ContractEditingRoute.Decide(backend, ContentOperation.Save, null).IsContract;
        return new AgentEditingView(view, resolvedVersion, savesOnContract);
    }

    // ------- links -------

    private static async Task<AgentLinkAnswer?> LinksFromAsync(string storeId, Guid itemId, string locale, int version, ContentLinkDirection direction, int maxItems, CancellationToken cancellationToken)
    {
        var incoming = direction == ContentLinkDirection.Referrers;
        var reference = ReferenceFor(storeId, itemId, locale, version, out var backend, out var browse);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        ContentLinkAnswer answer;
        try
        {
            // A negative page size is clamped to 0 before the read.
            answer = await ContentLinkReads.ReadAsync(browse, reference, direction, Math.Max(0, maxItems), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }

        if (answer is null)
        {
            return null;
        }

        var rows = new List<AgentLinkRow>(answer.Rows.Count);
        foreach (var edge in answer.Rows)
        {
            // The other end is what this row names; its version is resolved against the same backend.
            var other = incoming ? edge.Source : edge.Target;
            int resolvedVersion;
            try
            {
                resolvedVersion = backend.Editable.PersistedVersionOf(other.Version);
            }
            catch (Exception)
            {
                // One row whose version cannot be named drops the whole page. A partial list would
                // still carry the contract's completeness flags, and those would then overstate
                // it.
                return null;
            }

            rows.Add(new AgentLinkRow(other.StoreId, other.ItemId, other.Locale, resolvedVersion, edge.FieldName, edge.Kind == ContentReferenceKind.Asset));
        }

        // IsLastPage is carried as IsReadToItsEnd. ListsEveryReference needs it together with
        // CompleteWithinItems.
        return new AgentLinkAnswer(rows, answer.Completeness, answer.AsOf, answer.IsCurrent, answer.IsLastPage);
    }

    private static AgentItemRow? RowFor(ContentStub? stub, ContentBackend backend)
    {
        if (stub is null)
        {
            return null;
        }

        int version;
        try
        {
            // The row number comes from the editable arm's mapping of the stub's selector, not
            // from the version asked for. ExactItem compares the two afterwards.
            version = backend.Editable.PersistedVersionOf(stub.Reference.Version);
        }
        catch (Exception)
        {
            // A version the store's editable arm cannot name exactly gives no row.
            return null;
        }

        return new AgentItemRow(stub, version);
    }

    /// <summary>
    /// Builds the coordinate this call is about, against its named store,
    /// with the version named through the store's editable arm.
    /// </summary>
    /// <returns>Null where the arguments cannot describe any addressable item.</returns>
    private static ContentRef? ReferenceFor(string storeId, Guid itemId, string locale, int version, out ContentBackend? backend, out IContentBrowse? browse)
    {
        backend = null;
        browse = null;
        // Version 0 is allowed here and goes to whatever selector the editable arm gives for it.
        // Only negatives are refused, along with "*" and blank inputs.
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || version < 0 || string.Equals(locale, "*", StringComparison.Ordinal))
        {
            return null;
        }

        backend = Backend(storeId);
        browse = backend?.Browse;
        if (browse is null || backend is null)
        {
            // The outs are cleared on every failure, so a caller never gets a backend without a
            // browse contract, or the other way round.
            backend = null;
            browse = null;
            return null;
        }

        VersionSelector selector;
        try
        {
            selector = backend.Editable.SelectorForPersistedVersion(version);
        }
        catch (Exception)
        {
            // A persisted number this store's editable arm cannot name is not an addressable coordinate.
            backend = null;
            browse = null;
            return null;
        }

        return new ContentRef(storeId, itemId, locale, selector);
    }

    /// <summary>
    /// The same, for a lookup whose version is optional: no version, or one
    /// that is not positive, addresses the current version.
    /// </summary>
    private static ContentRef? LookupReferenceFor(string store, Guid itemId, string locale, int? version, out ContentBackend? backend, out IContentBrowse? browse)
    {
        backend = null;
        browse = null;
        if (string.IsNullOrWhiteSpace(store) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale) || string.Equals(locale, "*", StringComparison.Ordinal))
        {
            return null;
        }

        backend = Backend(store);
        browse = backend?.Browse;
        if (browse is null || backend is null)
        {
            backend = null;
            browse = null;
            return null;
        }

        var selector = VersionSelector.Current;
        // Null, 0 and negative versions all address the current version. This differs from
        // ReferenceFor, which refuses negatives and sends 0 through the editable arm.
        if (version.HasValue && version.Value > 0)
        {
            try
            {
                selector = backend.Editable.SelectorForPersistedVersion(version.Value);
            }
            catch (Exception)
            {
                backend = null;
                browse = null;
                return null;
            }
        }

        return new ContentRef(store, itemId, locale, selector);
    }

    /// <summary>
    /// Resolves a path through this store's own contract and only that one.
    /// </summary>
    private static ContentRef? ReferenceForPath(string storeId, string path, string locale, out ContentBackend? backend, out IContentBrowse? browse, out ContentPathRefusal? refusal)
    {
        backend = null;
        browse = null;
        refusal = null;
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        backend = Backend(storeId);
        browse = backend?.Browse;
        if (browse is null || backend is null)
        {
            backend = null;
            browse = null;
            return null;
        }

        var answer = browse.ResolvePath(storeId, path, locale);
        // The refusal is copied even when a reference comes back. Callers only read it when the
        // row is null.
        refusal = answer.Refusal;
        return answer.Reference;
    }

    /// <summary>
    /// Resolves a path against one named store's own contract — never another store's.
    /// </summary>
    private static ContentRef? ResolveReference(string store, string path, string locale, out ContentPathRefusal? refusal)
    {
        refusal = null;
        if (string.IsNullOrWhiteSpace(store) || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        var browse = Backend(store)?.Browse;
        if (browse is null)
        {
            return null;
        }

        var answer = browse.ResolvePath(store, path, locale);
        refusal = answer.Refusal;
        return answer.Reference;
    }


    /// <summary>The activated contracts for one store, when one is named.</summary>
    private static ContentBackend? Backend(string store)
    {
        if (string.IsNullOrWhiteSpace(store))
        {
            return null;
        }

        // Every store lookup in this class goes through this one resolver, against the registry in
        // Stores.
        return PersonReadRoute.Resolve(Stores, store);
    }

    /// <summary>
    /// The activated contracts for one read-only question.
    /// </summary>
    internal static ContentBackend? ReadBackend(string store)
    {
        return string.IsNullOrWhiteSpace(store) ? null : Backend(store);
    }

    private static readonly LocatedOnce<IContentStores> Registry = new LocatedOnce<IContentStores>();
}

/// <summary>
/// One item as the agent tools see it: the contract's own item, together with
/// the version number it resolved to.
/// </summary>
public sealed class AgentItemRow
{
    internal AgentItemRow(ContentStub stub, int version)
    {
        // A row always holds a stub, so every projected property can read Stub without checking
        // for null.
        Stub = stub ?? throw new ArgumentNullException(nameof(stub));
        Version = version;
    }

    /// <summary>The contract's own item, unchanged.</summary>
    public ContentStub Stub { get; }

    /// <summary>
    /// The store this coordinate belongs to, read from the item's reference.
    /// </summary>
    public string StoreId => Stub.Reference.StoreId;

    /// <summary>Compatibility view of <see cref="StoreId"/>.</summary>
    public string Store => StoreId;

    /// <summary>The item's own identifier.</summary>
    public Guid Id => Stub.Reference.ItemId;

    /// <summary>
    /// The language this item was read in.
    /// </summary>
    public string Locale => Stub.Reference.Locale;

    /// <summary>Compatibility view of <see cref="Locale"/>.</summary>
    public string Language => Locale;

    /// <summary>
    /// The version number this coordinate resolved to, as named by the
    /// store's editable arm.
    /// </summary>
    public int Version { get; }

    /// <summary>The item's own internal name.</summary>
    public string Name => Stub.Name;

    /// <summary>
    /// The name a person reads.
    /// </summary>
    public string DisplayName => Stub.DisplayName;

    /// <summary>
    /// The place this contract names this item by — not necessarily a path.
    /// </summary>
    public string Path => Stub.Place;

    /// <summary>
    /// <see cref="Path"/>, but only where it is an address this contract
    /// would resolve (<see cref="ContentStub.PlaceIsAddress"/>).
    /// </summary>
    public string? AddressPath => Stub.PlaceIsAddress ? Stub.Place : null;

    /// <summary>
    /// The id of this item's container — <see cref="Guid.Empty"/> for an item with no parent.
    /// </summary>
    public Guid ParentId => Stub.Parent?.ItemId ?? Guid.Empty;

    /// <summary>
    /// This item's kind, by the provider's display name for it.
    /// </summary>
    public string TypeName => Stub.Schema.DisplayName;

    /// <summary>
    /// This item's kind, by key.
    /// </summary>
    public string TypeKey => Stub.Type;

    /// <summary>Whether this item has any children.</summary>
    public bool HasChildren => Stub.HasChildren;

    /// <summary>
    /// Projects this row into an item descriptor without a further backend round trip.
    /// </summary>
    public ItemDescriptor ToItemDescriptor()
    {
        return new ItemDescriptor
        {
            Id = Id.ToString(),
            Name = Name,
            Path = Path,
            Version = Version,
            Language = Locale,
            Database = StoreId,
        };
    }
}

/// <summary>
/// An item at one exact coordinate, opened for editing
/// (<see cref="ContractAgentReads.EditingViewOf(string, Guid, string, int, CancellationToken)"/>) — or the reason,
/// when the provider has no editable view for it.
/// </summary>
public sealed class AgentEditingView
{
    internal AgentEditingView(EditingView view, int version, bool savesOnContract)
    {
        View = view ?? throw new ArgumentNullException(nameof(view));
        Version = version;
        SavesOnContract = savesOnContract;
    }

    /// <summary>
    /// A refused view leaves View null and Version 0 even though View is declared non-null. Callers
    /// must check Refusal first.
    /// </summary>
    private AgentEditingView(string refusal)
    {
        Refusal = refusal;
    }

    internal static AgentEditingView Refused(string reason)
    {
        return new AgentEditingView(reason);
    }

    /// <summary>The provider's editable view for this coordinate, unmodified.</summary>
    public EditingView View { get; }

    /// <summary>The version number this view resolved to.</summary>
    public int Version { get; }

    /// <summary>
    /// Whether saving this item is routed through the contract
    /// (<see cref="ContractEditingRoute.Decide"/>).
    /// </summary>
    public bool SavesOnContract { get; }

    /// <summary>Why this coordinate has no editable view, or null when <see cref="View"/> is set.</summary>
    public string? Refusal { get; }
}

/// <summary>
/// A referrers or references answer in agent-tool shape: each row names the
/// store and version it came from, and the answer's own
/// <see cref="IsCurrent"/>/<see cref="Completeness"/> flags are carried
/// forward untouched.
/// </summary>
public sealed class AgentLinkAnswer
{
    internal AgentLinkAnswer(IReadOnlyList<AgentLinkRow> rows, ContentLinkCompleteness completeness, DateTimeOffset asOf, bool isCurrent, bool isReadToItsEnd)
    {
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        Completeness = completeness;
        AsOf = asOf;
        IsCurrent = isCurrent;
        IsReadToItsEnd = isReadToItsEnd;
    }

    /// <summary>Each referring (or referenced) item, in store-namespaced form.</summary>
    public IReadOnlyList<AgentLinkRow> Rows { get; }

    /// <summary>How complete the contract says <see cref="Rows"/> is.</summary>
    public ContentLinkCompleteness Completeness { get; }

    /// <summary>The contract's own "as of" timestamp for this answer.</summary>
    public DateTimeOffset AsOf { get; }

    /// <summary>Whether the contract says this answer is current.</summary>
    public bool IsCurrent { get; }

    /// <summary>
    /// Whether the provider had no further page to walk (<see cref="ContentLinkAnswer.IsLastPage"/>).
    /// </summary>
    public bool IsReadToItsEnd { get; }

    /// <summary>
    /// Whether this answer lists every link: complete within its items and read to its end.
    /// </summary>
    public bool ListsEveryReference => Completeness == ContentLinkCompleteness.Complete && IsReadToItsEnd;

    /// <summary>
    /// Whether this answer lists every link and is also current as of <see cref="AsOf"/>.
    /// </summary>
    public bool ListsEveryReferenceNow => Completeness == ContentLinkCompleteness.Complete && IsCurrent && IsReadToItsEnd;
}
