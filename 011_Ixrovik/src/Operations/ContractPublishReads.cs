using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.DependencyInjection;
using Ixrovik.Providers;

namespace Ixrovik.Operations;

/// <summary>The contract-SPI content-tree reads.</summary>
/// <remarks><para itemprop="summary">Cut 2's consumer read seam. Everything an editor-UI operation
/// still reads about the <b>content tree</b> comes from here, over
/// <see cref="IContentBrowse"/>/<see cref="ContentListings"/> (slice 3) parameterised by the
/// (<see cref="ContentRef.StoreId"/>, <see cref="ContentRef.Locale"/>, version) read scope —
/// never a <see cref="Database"/>. The seam deliberately stays off the database SPI and off
/// <see cref="global::Ixrovik.Content.ContentTreeService"/>, so a tree backend is reachable
/// without a database object anywhere on the path. The item/service-tier reads a grid still
/// makes in cut 2 — schema, versions, permissions — live in
/// <see cref="ContractSchemaReads"/>.</para></remarks>
public static class ContractPublishReads
{
    /// <summary>The content-store registry the reads resolve from; field-injected, read live
    /// and never captured.</summary>
    private static readonly LocatedOnce<IContentStores> Registry = new();

    /// <summary>The content-store registry the contract reads resolve against.</summary>
    /// <remarks>Public so the composition root registers the same instance it publishes and
    /// hands to the service-tier singleton.</remarks>
    public static IContentStores Stores { get => PersonReadRoute.InScope(Registry.Value); set => Registry.Value = value; }

    /// <summary>The id of the content store named <paramref name="name"/> — its exact name
    /// or its stable id — or <see langword="null"/>.</summary>
    /// <param name="name">A store name (e.g. the plain <c>master</c>/<c>core</c> area in a
    /// shell link) or a store id.</param>
    /// <returns>The store id, or <see langword="null"/> when no registered store answers.</returns>
    /// <remarks>The name→id resolution step the service layer performs before
    /// <see cref="DescribeInStoreDefault"/>: a grid's store scope arrives as a name in the
    /// query string, the SPI reads are keyed by id. Answers from the registry alone — a
    /// registered store needs no loaded descriptors, so a store nothing has touched yet still
    /// resolves. Never loads.</remarks>
    public static string? StoreIdNamed(string? name)
    {
        // A blank or whitespace name is never looked up, so the registry is not asked about it.
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Any registry failure answers null rather than throwing, so a caller treats an unreadable
        // registry the same as an unknown name.
        try
        {
            // An exact store name is tried first; only when it yields no usable id is the input
            // tried as an id.
            string? id = Stores?.StoreNamed(name)?.Id;
            if (!string.IsNullOrWhiteSpace(id))
            {
                // A whitespace id from the registry counts as no answer and drops through to the
                // id check.
                return id;
            }

            // An id names itself.
            return Stores?.Resolve(name) is not null ? name : null;
        }
        catch (Exception)
        {
            // Swallowing here keeps name resolution a pure query; a failing store surfaces later
            // through the reads themselves.
            return null;
        }
    }

    /// <summary>Whether the named store publishes nothing — it declares no
    /// <see cref="ContentOperation.Workflow"/> capability, so its publish panel has no
    /// states to show.</summary>
    /// <param name="storeId">The store id.</param>
    /// <returns><see langword="true"/> when the store is registered and its capability set
    /// carries no workflow flag (the in-memory read-model when its publication gate is off);
    /// <see langword="false"/> when the store is unknown or carries the flag — or when the contract
    /// registry is unreadable, so the caller falls back to the legacy decision.</returns>
    public static bool StatesNoWorkflow(string? storeId)
    {
        // A missing id answers false, which sends the caller to the legacy decision rather than
        // hiding the publish panel.
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return false;
        }

        try
        {
            // An unknown store or an unreadable capability set gives null here, and null must mean
            // false, not "no workflow".
            ContentCapabilitySet? capabilities = Stores?.CapabilitiesOf(storeId)?.Capabilities;
            // Only an explicit None counts; any other support level keeps the publish panel's
            // states.
            return capabilities is not null && capabilities.Workflow == CapabilitySupport.None;
        }
        catch (Exception)
        {
            // False on failure keeps the legacy decision in charge rather than claiming the store
            // publishes nothing.
            return false;
        }
    }

    /// <summary><b>Cut 2 (seam).</b> Describes one item — its own
    /// <see cref="ContentStub"/>, <see langword="null"/> when absent or unresolvable.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The read locale.</param>
    /// <param name="version">The persisted version number; <c>0</c> selects the current/moving version.</param>
    /// <remarks>Browse-scale key query, never a tree walk.</remarks>
    public static ContentStub? Describe(string? storeId, Guid itemId, string locale, int version = 0)
    {
        // The backend and browse face come from one registry resolution, so the reference and the
        // face that reads it belong to the same store.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, version, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.Describe(reference) : null;
    }

    /// <summary>Describes one adapted item descriptor over the contract face.</summary>
    /// <param name="item">Item-scale descriptor already supplied by an adapter; otherwise absent.</param>
    public static ContentStub? Describe(global::Ixrovik.Content.ContentItemDescriptor? item)
    {
        // The descriptor's language name becomes the read locale and its version number goes
        // through the same persisted-version mapping as any other caller.
        return item is null ? null : Describe(item.StoreId, item.Id, item.LanguageName, item.Version);
    }

    /// <summary>Describes one contract reference.</summary>
    /// <param name="reference">A validated item reference; otherwise absent.</param>
    public static ContentStub? Describe(ContentRef? reference)
    {
        // A reference carries its own store id, so no separate store argument can disagree with
        // it.
        return reference is not null
            ? Backend(reference.StoreId)?.Browse?.Describe(reference)
            : null;
    }

    /// <summary>Describes the store's default language; absent when no default resolves.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    public static ContentStub? DescribeInStoreDefault(string? storeId, Guid itemId)
    {
        // An empty guid is rejected before any registry lookup.
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
        {
            return null;
        }

        // The default locale is read from the resolved backend; a store with none gives null
        // rather than a read in an empty locale.
        string? defaultLocale = Backend(storeId)?.DefaultLocale;
        // Version 0 is implied, so the current version in the default locale is described.
        return string.IsNullOrWhiteSpace(defaultLocale) ? null : Describe(storeId, itemId, defaultLocale);
    }

    /// <summary><b>Cut 2 (seam).</b> The direct children of an item, or
    /// <see langword="null"/> when absent or unresolvable.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The read locale.</param>
    /// <param name="version">The persisted version number; <c>0</c> selects the current/moving version.</param>
    /// <param name="cancellationToken">Propagates request cancellation.</param>
    /// <remarks>Bounded by a deliberately generous post-materialisation guard so this convenience
    /// entry can never consume an unbounded backend/key enumeration. Transport adapters may
    /// narrow their UI response safely; this API still intentionally returns a whole
    /// <see cref="IReadOnlyList{T}"/> rather than an SPI listing read wrapper.</remarks>
    public static async Task<IReadOnlyList<ContentStub>?> ChildrenAsync(string? storeId, Guid itemId, string locale, int version = 0, CancellationToken cancellationToken = default)
    {
        // A failed reference or a backend without a browse face answers null, which differs from
        // an empty child list.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, version, out _, out IContentBrowse? browse);
        // The 10,000-row guard bounds the listing; a read cut short by it comes back null through
        // Whole, never as a truncated list.
        return reference is null || browse is null ? null : Whole(await ContentListings.ChildrenBoundedAsync(browse, reference, 10_000, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>The rows of a read that is <see cref="ContentListingRead{T}.IsComplete"/>, else
    /// <see langword="null"/>, so a caller that would publish the rows as a whole collection
    /// never gets a partial walk handed over as one.</summary>
    internal static IReadOnlyList<T>? Whole<T>(ContentListingRead<T>? read) => read is { IsComplete: true } ? read.Rows : null;

    /// <summary><b>Cut 2 (seam).</b> The direct children of a resolved contract reference.</summary>
    /// <param name="reference">A reference already validated by the caller.</param>
    /// <param name="cancellationToken">Propagates request cancellation.</param>
    /// <remarks>Bounded with the same backstop as <see cref="ChildrenAsync"/> so direct-reference callers
    /// remain reliable. A transport that needs independence or paging first opens a valid advanced
    /// relationship branch, then reads that node directly.</remarks>
    public static async Task<IReadOnlyList<ContentStub>?> ChildrenOfAsync(ContentRef? reference, CancellationToken cancellationToken = default)
    {
        // The reference is trusted as already validated; only its store is re-resolved to reach
        // the browse face.
        IContentBrowse? browse = reference is null ? null : Backend(reference.StoreId)?.Browse;
        // Same 10,000 backstop as ChildrenAsync, so both child entries agree on when a listing is
        // too large to hand over.
        return browse is null ? null : Whole(await ContentListings.ChildrenBoundedAsync(browse, reference!, 10_000, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>The direct children of a resolved reference under an explicit <b>shared</b>
    /// budget — the per-REQUEST cap an unbounded subtree enumeration (content search) spends
    /// across ancestor levels so the total stays bounded regardless of branching.</summary>
    /// <param name="reference">A reference already validated by the caller.</param>
    /// <param name="budget">The per-request allowance, debited by the rows read.</param>
    /// <param name="cancellationToken">Propagates request cancellation.</param>
    /// <remarks>Transport-neutral because search and future transports share the same seam;
    /// the RPC host exposes the actual protocol procedure.</remarks>
    public static async Task<IReadOnlyList<ContentStub>?> ChildrenOfAsync(ContentRef? reference, ContentSubtreeBudget budget, CancellationToken cancellationToken = default)
    {
        // A null budget throws rather than reading unbounded, since the budget is what keeps a
        // search's total read finite.
        ArgumentNullException.ThrowIfNull(budget);
        IContentBrowse? browse = reference is null ? null : Backend(reference.StoreId)?.Browse;
        if (browse is null)
        {
            return null;
        }

        // The per-level cap comes from the shared budget, so a level can never read more rows than
        // the request still allows.
        ContentListingRead<ContentStub> read = await ContentListings.ChildrenBoundedAsync(browse, reference!, budget.LevelCap, cancellationToken).ConfigureAwait(false);
        if (read is not null)
        {
            // Rows are debited even when the read is incomplete and Whole then discards them,
            // because they were still read from the backend.
            budget.Take(read.Rows.Count);
        }

        // An incomplete level answers null after debiting, so the caller sees no partial level.
        return Whole(read);
    }

    /// <summary><b>Cut 2 (seam).</b> The capability-declared bounded traversal from a resolved
    /// contract reference.</summary>
    /// <param name="reference">A reference already validated by the caller.</param>
    /// <param name="cap">The largest number of materialised rows this call may accept.</param>
    /// <param name="cancellationToken">Propagates request cancellation.</param>
    public static async Task<ContentSubtreeRead?> SubtreeAsync(ContentRef? reference, int cap, CancellationToken cancellationToken = default)
    {
        IContentBrowse? browse = reference is null ? null : Backend(reference.StoreId)?.Browse;
        if (browse is null)
        {
            return null;
        }

        // Traversal failures map to null so the caller can treat the subtree as unsupported.
        try
        {
            // Cap limits materialised rows; the returned read reports itself whether it stopped
            // short.
            return await ContentListings.DescendantsBoundedAsync(browse, reference!, cap, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must be observable to the caller, not disguised as an unsupported traversal.
            throw;
        }
        catch (Exception)
        {
            // Any non-cancellation failure reads as null, the same answer as a store without a
            // browse face.
            return null;
        }
    }

    /// <summary>The <see cref="ContentListingReach"/> the backing store advertises, or
    /// <see cref="ContentListingReach.None"/> when the store is unknown or unreadable — a
    /// truthful "no cheap enumeration" answer a transport renders as directory-only
    /// navigation. Never loads; a registry read only.</summary>
    public static ContentListingReach ListingReachOf(string? storeId)
    {
        // Blank ids answer None so a transport falls back to directory-only navigation instead of
        // erroring.
        if (string.IsNullOrWhiteSpace(storeId))
        {
            return ContentListingReach.None;
        }

        try
        {
            // An unresolved backend and a backend that advertises nothing both collapse to None.
            return Backend(storeId)?.ListingReach ?? ContentListingReach.None;
        }
        catch (Exception)
        {
            // A failing registry also answers None, keeping this a query that never throws.
            return ContentListingReach.None;
        }
    }

    /// <summary><b>Cut 2 (seam).</b> The ancestor chain, or <see langword="null"/> when the item is
    /// absent or unresolvable.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The read locale.</param>
    /// <param name="version">The persisted version number; <c>0</c> selects the current/moving version.</param>
    /// <remarks>Each step is one key lookup (<see cref="IContentBrowse.Describe"/>); one step may
    /// re-enumerate its parent's children to compute its sibling position, so an O(depth) walk can cost
    /// O(depth × average branching) backend reads on a flat hierarchy — but never a full-store crawl.</remarks>
    public static IReadOnlyList<ContentStub>? Ancestors(string? storeId, Guid itemId, string locale, int version = 0)
    {
        // The ancestor walk costs depth key lookups plus possible sibling enumerations, so it is
        // not bounded by a row cap like the child reads.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, version, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.Ancestors(reference) : null;
    }

    /// <summary>Ancestors for an adapted item descriptor.</summary>
    /// <param name="item">Item-scale descriptor already supplied by an adapter; otherwise absent.</param>
    public static IReadOnlyList<ContentStub>? Ancestors(global::Ixrovik.Content.ContentItemDescriptor? item)
    {
        // Uses the descriptor's own version, so ancestors are read at that version rather than the
        // current one.
        return item is null ? null : Ancestors(item.StoreId, item.Id, item.LanguageName, item.Version);
    }

    /// <summary><b>Cut 2 (seam).</b> The reference of the item at a content path inside its store, or
    /// <see langword="null"/> when the store, path or locale is missing, the backend has no browse
    /// face, or the path is absent.</summary>
    /// <param name="storeId">The store to search.</param>
    /// <param name="path">The item path.</param>
    /// <param name="locale">The item's locale.</param>
    public static ContentRef? Resolve(string? storeId, string path, string locale)
    {
        // All three inputs are checked before the registry is touched; a whitespace path never
        // reaches the backend.
        if (string.IsNullOrWhiteSpace(storeId) || string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        IContentBrowse? browse = Backend(storeId)?.Browse;
        // The store id is passed on explicitly because the browse face resolves paths within a
        // named store.
        return browse?.Resolve(storeId!, path, locale);
    }

    /// <summary>The display stub at <paramref name="path"/> in locale <paramref name="locale"/>, or
    /// <see langword="null"/> when absent, with no cost beyond <see cref="Resolve"/>.</summary>
    public static ContentStub? DescribeByPath(string? storeId, string path, string locale)
    {
        // Path resolution and description use the store id the resolved reference carries, not the
        // input.
        ContentRef? resolved = Resolve(storeId, path, locale);
        return resolved is null ? null : Backend(resolved.StoreId)?.Browse?.Describe(resolved);
    }

    /// <summary>The store-defined language codes, empty when the store runs locale-blind, or
    /// <see langword="null"/> when the store or its locale enumeration cannot be resolved.</summary>
    /// <param name="storeId">The store to enumerate.</param>
    /// <param name="itemId">The item id.</param>
    /// <remarks>Delegates to the same <see cref="IContentBrowse"/> face
    /// <see cref="Resolve"/> consults.</remarks>
    public static IReadOnlyList<string>? LocalesOf(string? storeId, Guid itemId)
    {
        // An empty guid answers null, which is distinct from an empty list meaning a locale-blind
        // store.
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty)
        {
            return null;
        }

        // Unlike the other item reads this needs no locale or version, so it skips ReferenceFor.
        return Backend(storeId)?.Browse?.LocalesOf(storeId!, itemId);
    }

    /// <summary><b>Cut 2 (seam).</b> The versions of an item in one locale, or <see langword="null"/>
    /// when the item is absent or unresolvable.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The locale to enumerate versions for.</param>
    public static IReadOnlyList<ContentVersion>? VersionsOf(string? storeId, Guid itemId, string locale)
    {
        // Version 0 selects the current selector; the locale to enumerate is taken back from the
        // validated reference.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, 0, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null
            ? browse.VersionsOf(reference, reference.Locale)
            : null;
    }

    /// <summary>Builds the validated contract reference selecting one persisted version.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The version's locale.</param>
    /// <param name="version">The persisted version number.</param>
    public static ContentRef? ReferenceFor(string? storeId, Guid itemId, string locale, int version = 0)
    {
        // The backend and browse outputs are discarded; only the reference's validity matters
        // here.
        return ReferenceFor(storeId, itemId, locale, version, out _, out _);
    }

    /// <summary>The authored field value exactly as the schema declares it, or
    /// <see langword="null"/> when the item is absent, the field name is empty, or the backend
    /// cannot read fields.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The item's locale.</param>
    /// <param name="fieldName">The declared field name.</param>
    /// <param name="version">The persisted version number; <c>0</c> selects the current/moving version.</param>
    public static FieldValue? FieldValueOf(string? storeId, Guid itemId, string locale, string fieldName, int version = 0)
    {
        // A blank field name is rejected before the store is resolved.
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return null;
        }

        // A failed reference, a missing browse face or a missing item each answer null, as the
        // summary lists.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, version, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null
            ? browse.FieldValueOf(reference, fieldName)
            : null;
    }

    /// <summary>The canonical authored string for one schema-declared field; see <see cref="FieldValueOf(string?, Guid, string, string, int)"/>.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The item's locale.</param>
    /// <param name="fieldName">The declared field name.</param>
    /// <param name="version">The persisted version number; <c>0</c> selects the current/moving version.</param>
    public static string? FieldStringOf(string? storeId, Guid itemId, string locale, string fieldName, int version = 0)
    {
        // Null propagates, so an absent item and an absent field both give null rather than an
        // empty string.
        return FieldValueOf(storeId, itemId, locale, fieldName, version)?.CanonicalValue;
    }

    /// <summary>The authored field value for one already resolved contract reference.</summary>
    /// <param name="reference">A reference already validated by the caller.</param>
    /// <param name="fieldName">The declared field name.</param>
    public static FieldValue? FieldValueOf(ContentRef? reference, string fieldName)
    {
        // Both the reference and the field name are checked before resolving the backend.
        return reference is not null && !string.IsNullOrWhiteSpace(fieldName)
            ? Backend(reference.StoreId)?.Browse?.FieldValueOf(reference, fieldName)
            : null;
    }

    /// <summary>The canonical authored string for one resolved contract reference.</summary>
    /// <param name="reference">A reference already validated by the caller.</param>
    /// <param name="fieldName">The declared field name.</param>
    public static string? FieldStringOf(ContentRef? reference, string fieldName)
    {
        // Canonical value is the schema-declared string form, not a display rendering.
        return FieldValueOf(reference, fieldName)?.CanonicalValue;
    }

    /// <summary>The bounded media read model for one resolved contract reference.</summary>
    public static ContentMediaFacts? MediaFactsOf(ContentRef? reference)
    {
        if (reference is null)
        {
            return null;
        }

        // Disposal and cancellation still propagate; other media read failures answer null.
        try
        {
            return Backend(reference.StoreId)?.Media?.FactsOf(reference);
        }
        catch (Exception exception) when (exception is not ObjectDisposedException and not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The bounded media read model for one logical contract item.</summary>
    public static ContentMediaFacts? MediaFactsOf(string? storeId, Guid itemId, string locale, int version = 0)
    {
        // A malformed reference becomes null and the overload above turns it into a null answer.
        return MediaFactsOf(ReferenceFor(storeId, itemId, locale, version, out _, out _));
    }

    /// <summary>The presentation available for one schema-declared item.</summary>
    /// <param name="storeId">The store the item lives in.</param>
    /// <param name="itemId">The item id.</param>
    /// <param name="locale">The item's locale.</param>
    /// <param name="version">The persisted version number; <c>0</c> selects the current/moving version.</param>
    public static ContentPresentation? PresentationOf(string? storeId, Guid itemId, string locale, int version = 0)
    {
        // Presentation follows the same reference validation as every other item read.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, version, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.PresentationOf(reference) : null;
    }

    /// <summary>The presentation available for one already resolved contract reference.</summary>
    public static ContentPresentation? PresentationOf(ContentRef? reference)
    {
        // Reads presentation through the store the reference names.
        return reference is not null ? Backend(reference.StoreId)?.Browse?.PresentationOf(reference) : null;
    }

    /// <summary>The contract-native editable origin of a governed or linked item.</summary>
    public static ContentRef? SourceOf(string? storeId, Guid itemId, string locale, int version = 0)
    {
        // The returned reference is the editable origin, which may lie in another item or store
        // than the input.
        ContentRef? reference = ReferenceFor(storeId, itemId, locale, version, out _, out IContentBrowse? browse);
        return reference is not null && browse is not null ? browse.SourceOf(reference) : null;
    }

    /// <summary>
    /// The persisted, 1-based edit-version number a resolved stub's version selector names, or
    /// <see langword="null"/> for a moving (current-version) selector or an unresolvable one.
    /// Parent-linked stores physically number a version that is not currently the item's edit
    /// marker 0 — the display selector's number cannot be reused to read that version's own row —
    /// so the only faithful, scale-bounded answer is to ask the store what number a persisted
    /// selector names, via its <see cref="ContentEditable"/> capability (declared only where
    /// versions are persisted rows of their own — colon-namespaced (fullpath-into-name) stores
    /// name their version by a path-derived number and do not declare it, so this reports
    /// <see langword="null"/> there instead of guessing a type-only prefix number). Used by
    /// save-as-new's "open as new version" so the
    /// new version predicate-copy-wins from the same row the resolve target lands on, instead of
    /// colliding with a separately-numbered sibling version's row.
    /// </summary>
    /// <param name="stub">The stub whose version selects the persisted version in question.</param>
    public static int? PersistedVersionOf(ContentStub? stub)
    {
        // A null stub answers null before any registry access.
        if (stub is null)
        {
            return null;
        }

        // The store comes from the stub's own reference.
        ContentBackend? backend = Backend(stub.Reference.StoreId);
        // A moving selector names no persisted row, so there is no number to report.
        if (backend is null || stub.Version.IsMoving)
        {
            return null;
        }

        try
        {
            // The editable capability translates the selector; stores that do not declare it fail
            // here and answer null.
            return backend.Editable.PersistedVersionOf(stub.Version);
        }
        catch (Exception)
        {
            // Null here means "unknown number", so callers must not assume a version 0 fallback.
            return null;
        }
    }

    /// <summary>Builds the validated contract reference selecting one persisted version, or
    /// null when the reference is malformed or the backend has no browse face.</summary>
    private static ContentRef? ReferenceFor(string? storeId, Guid itemId, string locale, int version, out ContentBackend? backend, out IContentBrowse? browse)
    {
        // Outputs are cleared first so every early return leaves them null together with the
        // reference.
        backend = null;
        browse = null;
        // Blank store or locale and an empty guid are rejected before the registry is consulted.
        if (string.IsNullOrWhiteSpace(storeId) || itemId == Guid.Empty || string.IsNullOrWhiteSpace(locale))
        {
            return null;
        }

        backend = Backend(storeId);
        browse = backend?.Browse;
        if (browse is null)
        {
            // Backend is cleared with the browse face, so a caller never gets a backend without a
            // matching face.
            backend = null;
            return null;
        }

        VersionSelector selector;
        // Zero or negative versions both select the current (moving) version; only positive
        // numbers are mapped.
        if (version <= 0)
        {
            selector = VersionSelector.Current;
        }
        else
        {
            try
            {
                // A positive number goes through the store's own mapping, because a persisted
                // number need not equal the selector's number.
                selector = backend!.Editable.SelectorForPersistedVersion(version);
            }
            catch (Exception)
            {
                // A store that cannot map the number yields no reference and no outputs, rather
                // than a reference at the wrong version.
                backend = null;
                browse = null;
                return null;
            }
        }

        // A reference is built only after store, item, locale and selector are all settled.
        return new ContentRef(storeId!, itemId, locale, selector);
    }

    /// <summary>The store's backend for <paramref name="storeId"/>, or
    /// <see langword="null"/> when the registry is unreachable or the store cannot load.</summary>
    private static ContentBackend? Backend(string storeId)
    {
        // Every registry or loading failure is folded into null, which all public reads treat as
        // "unresolvable".
        try
        {
            // The registry is read live on each call, so a registry replaced at composition is
            // seen straight away.
            return Stores?.Resolve(storeId);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
