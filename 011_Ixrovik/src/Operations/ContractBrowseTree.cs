using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Providers;

namespace Ixrovik.Operations;

/// <summary>The contract reads of the content tree an editor request walks: items by
/// coordinate, their children, roots, ancestors and places, and what the acting person may do
/// with them.</summary>
/// <remarks>Every read resolves the store through <see cref="Stores"/> and asks its
/// <see cref="IContentBrowse"/> face; a store that is unknown, unreadable or has no browse face
/// answers <see langword="null"/> (or <see langword="false"/>), never a guess.</remarks>
public static class ContractBrowseTree
{
    /// <summary>The content-store registry the reads resolve from; located once, read live.</summary>
    private static readonly LocatedOnce<IContentStores> Registry = new();

    /// <summary>The content-store registry the tree reads resolve against.</summary>
    public static IContentStores Stores { get => PersonReadRoute.InScope(Registry.Value); set => Registry.Value = value; }

    /// <summary>The id of the content store named <paramref name="name"/> — its exact name or
    /// its id — or <see langword="null"/> when no registered store answers.</summary>
    public static string? StoreIdNamed(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        try
        {
            // An exact store name is tried first; only then is the input tried as an id.
            string? id = Stores?.StoreNamed(name)?.Id;
            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }

            return Stores?.Resolve(name) is not null ? name : null;
        }
        catch (Exception)
        {
            // An unreadable registry reads as an unknown name.
            return null;
        }
    }

    /// <summary>Whether the registry knows a store with this id.</summary>
    public static bool KnowsStore(string? storeId)
    {
        return !string.IsNullOrWhiteSpace(storeId) && Backend(storeId!) is not null;
    }

    /// <summary>Whether the store serves a browsable tree (it has a browse face).</summary>
    public static bool ServesTree(string? storeId)
    {
        return !string.IsNullOrWhiteSpace(storeId) && Backend(storeId!)?.Browse is not null;
    }

    /// <summary>Whether the store lists its children in pages, so a whole subtree is read only
    /// up to a cap. False where the store is unknown.</summary>
    public static bool ListsInPages(string? storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return false;
        }

        return Backend(storeId!)?.ListingReach == ContentListingReach.Paged;
    }

    /// <summary>Whether the store declares that its items carry no page layouts.</summary>
    public static bool CarriesNoPageLayouts(string? storeId)
    {
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return false;
        }

        return Backend(storeId!)?.PageLayouts == ContentPageLayouts.None;
    }

    /// <summary>The budget a whole-subtree walk of this store is read under: none where the
    /// store reaches every row in one query, the paged cap otherwise. A store that cannot be
    /// resolved is walked under the paged cap.</summary>
    public static ContentSubtreeBudget SubtreeBudgetFor(string? storeId)
    {
        ContentBackend? backend = string.IsNullOrWhiteSpace(storeId) ? null : Backend(storeId!);
        return ContentSubtreeBudget.For(backend?.ListingReach ?? ContentListingReach.Paged);
    }

    /// <summary>The contract reference of one item: <paramref name="locale"/> or, when it is
    /// blank, the store's default locale; version <c>0</c> (or less) selects the current
    /// version, a positive number the persisted version the store maps it to.</summary>
    /// <returns><see langword="null"/> when the store, item or locale cannot be named.</returns>
    public static ContentRef? CoordinateAt(string? storeId, Guid itemId, string? locale, int version)
    {
        return ReferenceFor(storeId, itemId, locale, version, out _, out _);
    }

    /// <summary>The item at this coordinate, in <paramref name="locale"/> or the store's
    /// default locale, current version; <see langword="null"/> when absent.</summary>
    public static ContentStub? Describe(string? storeId, Guid itemId, string? locale = null)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, 0, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.Describe(reference) : null;
    }

    /// <summary>The item a contract reference names; <see langword="null"/> when absent.</summary>
    public static ContentStub? DescribeAt(ContentRef? reference)
    {
        return reference is not null ? Backend(reference.StoreId)?.Browse?.Describe(reference) : null;
    }

    /// <summary>The presentation of one item in <paramref name="locale"/> (or the store's
    /// default locale), current version.</summary>
    public static ContentPresentation? PresentationOf(string? storeId, Guid itemId, string? locale)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, 0, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.PresentationOf(reference) : null;
    }

    /// <summary>The item whose publication carries this one (itself when it publishes on its own).</summary>
    public static ContentRef? PublishingOwnerOf(ContentRef? reference)
    {
        return reference is not null ? Backend(reference.StoreId)?.Browse?.PublishingOwnerOf(reference) : null;
    }

    /// <summary>The persisted version number a stub's version selector names, or
    /// <see langword="null"/> for the moving current version or a store that cannot say.</summary>
    public static int? PersistedVersionOf(ContentStub? stub)
    {
        if (stub is null)
        {
            return null;
        }

        ContentBackend? backend = Backend(stub.Reference.StoreId);
        if (backend is null || stub.Version.IsMoving)
        {
            return null;
        }

        try
        {
            return backend.Editable.PersistedVersionOf(stub.Version);
        }
        catch (Exception)
        {
            // An unknown number, never a guessed 0.
            return null;
        }
    }

    /// <summary>The ids above one item, nearest first, read in the store's default locale.</summary>
    /// <returns><see langword="null"/> where the item cannot be asked of the store or the store
    /// gave no chain; empty for a top-level item.</returns>
    public static IReadOnlyList<Guid>? AncestorIdsOf(string? storeId, Guid itemId)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, null, 0, out _, out IContentBrowse? browse);
        if (reference is null || browse is null)
        {
            return null;
        }

        IReadOnlyList<ContentStub>? ancestors;
        try
        {
            ancestors = browse.Ancestors(reference);
        }
        catch (Exception)
        {
            return null;
        }

        if (ancestors is null)
        {
            return null;
        }

        // The contract lists the chain from the top down; the answer is nearest first. The item
        // itself and empty ids are left out.
        var ids = new List<Guid>(ancestors.Count);
        for (int i = ancestors.Count - 1; i >= 0; i--)
        {
            Guid candidate = ancestors[i].Reference.ItemId;
            if (candidate != Guid.Empty && candidate != itemId)
            {
                ids.Add(candidate);
            }
        }

        return ids;
    }

    /// <summary>The store's own roots, read whole; <see langword="null"/> when the store has no
    /// browse face or its roots could not be read completely.</summary>
    public static Task<IReadOnlyList<ContentBrowseRoot>?> RootsOfAsync(string? storeId, CancellationToken cancellationToken = default)
    {
        IContentBrowse? browse = string.IsNullOrWhiteSpace(storeId) ? null : Backend(storeId!)?.Browse;
        if (browse is null)
        {
            return Task.FromResult<IReadOnlyList<ContentBrowseRoot>?>(null);
        }

        return RootsOfAsync(browse, storeId!, cancellationToken);
    }

    private static async Task<IReadOnlyList<ContentBrowseRoot>?> RootsOfAsync(IContentBrowse browse, string storeId, CancellationToken cancellationToken)
    {
        return await ContentModelDocument.RootsOfAsync(browse, storeId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The ids of the store's media roots; empty when it has none or they cannot be read.</summary>
    public static IReadOnlyList<Guid> MediaRootIdsOf(string? storeId)
    {
        return RootIdsOf(storeId, root => root.Kind == ContentBrowseRootKind.Media);
    }

    /// <summary>The ids of all the store's roots; empty when they cannot be read.</summary>
    public static IReadOnlyList<Guid> StoreRootIdsOf(string? storeId)
    {
        return RootIdsOf(storeId, _ => true);
    }

    private static IReadOnlyList<Guid> RootIdsOf(string? storeId, Func<ContentBrowseRoot, bool> admits)
    {
        IReadOnlyList<ContentBrowseRoot>? roots;
        try
        {
            roots = ListingBridge.Wait(RootsOfAsync(storeId));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Array.Empty<Guid>();
        }

        if (roots is null)
        {
            return Array.Empty<Guid>();
        }

        // Only roots of the asked store count; a root another store answered is not this store's.
        return roots
            .Where(root => root is not null
                && string.Equals(root.Reference.StoreId, storeId, StringComparison.Ordinal)
                && admits(root))
            .Select(root => root.Reference.ItemId)
            .Distinct()
            .ToList();
    }

    /// <summary>The children of <paramref name="parent"/>, read on continuations up to the
    /// traversal cap; <see langword="null"/> when the listing is unavailable. A caller checks
    /// <see cref="ContentListingRead{T}.IsComplete"/> before treating the rows as all of them.</summary>
    public static async Task<ContentListingRead<ContentStub>?> ListedBelowBoundedAsync(IContentBrowse? browse, ContentRef? parent, CancellationToken cancellationToken = default)
    {
        if (browse is null || parent is null)
        {
            return null;
        }

        return await browse.ChildrenBoundedAsync(parent, ContentListings.DefaultTraversalCap, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The ids of an item's children in the store's default locale, read up to
    /// <paramref name="cap"/> rows; <see langword="null"/> when the listing is unavailable.</summary>
    public static async Task<ContentListingRead<Guid>?> ChildIdsOfAsync(string? storeId, Guid itemId, int cap, CancellationToken cancellationToken = default)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, null, 0, out _, out IContentBrowse? browse);
        if (reference is null || browse is null)
        {
            return null;
        }

        ContentListingRead<ContentStub>? read = await browse.ChildrenBoundedAsync(reference, cap, cancellationToken).ConfigureAwait(false);
        if (read is null)
        {
            return null;
        }

        return new ContentListingRead<Guid>(read.Rows.Select(row => row.Reference.ItemId).ToList(), read.IsComplete, read.Total);
    }

    /// <summary>An item's children in <paramref name="locale"/> (or the store's default
    /// locale), the first <paramref name="cap"/> rows of the listing; <see langword="null"/>
    /// when the listing is unavailable.</summary>
    public static async Task<IReadOnlyList<ContentStub>?> ChildrenOfAsync(string? storeId, Guid itemId, string? locale, int cap = ContentListings.DefaultTraversalCap, CancellationToken cancellationToken = default)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, 0, out _, out IContentBrowse? browse);
        if (reference is null || browse is null)
        {
            return null;
        }

        ContentListingRead<ContentStub>? read = await browse.ChildrenBoundedAsync(reference, cap, cancellationToken).ConfigureAwait(false);
        return read?.Rows;
    }

    /// <summary>One page of an item's children as the tree shows it; <see langword="null"/> when
    /// the item cannot be asked of the store.</summary>
    public static async Task<ContentPage<ContentStub>?> TreeChildrenPageAsync(string? storeId, Guid itemId, string? locale, ContentPageRequest page, CancellationToken cancellationToken = default)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, 0, out _, out IContentBrowse? browse);
        if (reference is null || browse is null)
        {
            return null;
        }

        // One of the store's own roots lists its children through RootChildrenAsync.
        var roots = await browse.RootsAsync(reference.StoreId, ContentPageRequest.First, cancellationToken).ConfigureAwait(false);
        var root = roots?.Rows.FirstOrDefault(candidate => candidate.Reference.ItemId == itemId);
        return root is not null
            ? await browse.RootChildrenAsync(root.Reference, page ?? ContentPageRequest.First, cancellationToken).ConfigureAwait(false)
            : await browse.ChildrenAsync(reference, page ?? ContentPageRequest.First, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Every item below one item, walked level by level under one cap for the whole
    /// walk: <paramref name="cap"/>, or the cap the store's listing reach demands, or none.</summary>
    /// <returns><see langword="null"/> when the item's own listing is unavailable; otherwise
    /// the read, which says itself whether it is complete and why not.</returns>
    public static async Task<ContentSubtreeRead?> SubtreeOfAsync(string? storeId, Guid itemId, string? locale, int? cap, CancellationToken cancellationToken = default)
    {
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, 0, out ContentBackend? backend, out IContentBrowse? browse);
        if (reference is null || backend is null || browse is null)
        {
            return null;
        }

        int bound = cap ?? ContentListings.SubtreeCapFor(backend.ListingReach) ?? int.MaxValue;
        return await browse.DescendantsBoundedAsync(reference, bound, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The item at a place in the store, in <paramref name="locale"/> or the store's
    /// default locale; <see langword="null"/> when the place names no item.</summary>
    public static ContentRef? ResolvePlace(string? storeId, string? path, string? locale = null)
    {
        return ResolvePlaceAnswer(storeId, path, locale).Reference;
    }

    /// <summary>The item at a place in the store's default locale, as the store answered it.</summary>
    public static ContentRef? ResolvePlaceAsAnswered(string? storeId, string? path)
    {
        return ResolvePlaceAnswer(storeId, path, null).Reference;
    }

    /// <summary>The store's whole answer to a place: the item, or the store's own refusal.</summary>
    public static ContentPathAnswer ResolvePlaceAnswer(string? storeId, string? path, string? locale)
    {
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(path))
        {
            return ContentPathAnswer.None();
        }

        ContentBackend? backend = Backend(storeId!);
        string? language = string.IsNullOrWhiteSpace(locale) ? backend?.DefaultLocale : locale;
        if (backend?.Browse is null || string.IsNullOrWhiteSpace(language))
        {
            return ContentPathAnswer.None();
        }

        return backend.Browse.ResolvePath(storeId!, path!, language!) ?? ContentPathAnswer.None();
    }

    /// <summary>Whether the acting person may read the item.</summary>
    public static bool MayRead(ContentRef? reference) => Asks(reference, access => access.MayRead(reference!));

    /// <summary>Whether the acting person may edit the item.</summary>
    public static bool MayEdit(ContentRef? reference) => Asks(reference, access => access.MayEdit(reference!));

    /// <summary>Whether the acting person may create items below the item.</summary>
    public static bool MayCreate(ContentRef? reference) => Asks(reference, access => access.MayCreate(reference!));

    /// <summary>Whether the acting person may delete the item.</summary>
    public static bool MayDelete(ContentRef? reference) => Asks(reference, access => access.MayDelete(reference!));

    /// <summary>Whether the acting person may rename the item.</summary>
    public static bool MayRename(ContentRef? reference) => Asks(reference, access => access.MayRename(reference!));

    /// <summary>Whether the acting person may write the reference's locale.</summary>
    public static bool MayWriteLocale(ContentRef? reference) => Asks(reference, access => access.MayWriteLocale(reference!));

    /// <summary>Whether the item's workflow state lets the acting person write it.</summary>
    public static bool MayWriteInWorkflow(ContentRef? reference) => Asks(reference, access => access.MayWriteInWorkflow(reference!));

    /// <summary>One access question put to the store the reference names; no store, no access
    /// face or a failing answer is a refusal.</summary>
    private static bool Asks(ContentRef? reference, Func<IContentAccess, bool> question)
    {
        if (reference is null)
        {
            return false;
        }

        try
        {
            IContentAccess? access = Backend(reference.StoreId)?.Access;
            return access is not null && question(access);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Builds the contract reference for one item, with the backend and browse face
    /// that read it; all three are null together when any cannot be named.</summary>
    private static ContentRef? ReferenceFor(string? storeId, Guid itemId, string? locale, int version, out ContentBackend? backend, out IContentBrowse? browse)
    {
        backend = null;
        browse = null;
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
        {
            return null;
        }

        ContentBackend? resolved = Backend(storeId!);
        string? language = string.IsNullOrWhiteSpace(locale) ? resolved?.DefaultLocale : locale;
        if (resolved?.Browse is null || string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        VersionSelector selector;
        if (version <= 0)
        {
            selector = VersionSelector.Current;
        }
        else
        {
            try
            {
                // A persisted number goes through the store's own mapping.
                selector = resolved.Editable.SelectorForPersistedVersion(version);
            }
            catch (Exception)
            {
                return null;
            }
        }

        backend = resolved;
        browse = resolved.Browse;
        return new ContentRef(storeId!, itemId, language!, selector);
    }

    /// <summary>The store's backend, or <see langword="null"/> when the registry is unreachable
    /// or the store cannot load.</summary>
    private static ContentBackend? Backend(string storeId)
    {
        try
        {
            return Stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
