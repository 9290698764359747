/*
 * Adapts the store's structural editing contracts to a Contentful mount. Each public mutation
 * first validates the request: the owning store, an exact coordinate, and the subject's rights
 * under the access policy. It then makes its write through the mount accessor and turns the answer
 * or the thrown exception into a MutationOutcome: Succeeded, Partial, Uncertain, Conflict or
 * Rejected. Receipts carry replay payloads that UndoCreationAsync, ReplayCopyAsync and
 * RestoreAsync read back to reverse an earlier operation. Changes are reported on two paths: Saved
 * notices through the observer, and created, moved, renamed or deleted notices through the change
 * feed, each seeded with an image read from the mount's snapshot. Operations Contentful has no
 * counterpart for return a completed rejection without touching the mount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Operations;
using Ixrovik.Security;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The Contentful content store's structural mutations: create from a content type, copy,
/// rename, move, delete and restore, and the reversals of a creation and a copy. Every
/// method checks the subject against the access policy before it calls the mount, and any
/// observer wired in is told what changed. Operations Contentful has no shape for are
/// answered with a rejection naming why.
/// </summary>
public sealed class ContentfulMutations : IContentMutations
{
    /// <summary>
    /// The standing reason a copy cannot leave items out.
    /// </summary>
    internal const string CopyExcludingUnsupportedReason =
        "This Contentful store copies a page with its own blocks, " +
        "never its subtree, so there is nothing below it to leave out; nothing was copied.";

    /// <summary>
    /// The authoring graph, for the referrer scans a copy runs; without it a copy runs
    /// without them.
    /// </summary>
    private readonly IContentBrowse? _graph;

    /// <summary>
    /// Used by Stopped as the first remaining step in one case only: a single planned entry,
    /// nothing deleted, a stop of kind Unpublished, and an error that is a
    /// CmaEntryDeletePartialFailureException with ChangedInSpace set.
    /// </summary>
    internal const string ChangedWhileDeletingStep =
        "The entry was not deleted: it changed in the space while it was being " +
        "deleted, so it was kept as an unpublished draft holding that change. Review it, " +
        "then delete it again.";
    /// <summary>
    /// Returned by CreateFromBranchAsync through Absent; no branch request ever reaches the mount.
    /// </summary>
    internal const string BranchUnsupportedReason =
        "Contentful has no branch prototypes: there is nothing for a branch key to expand into.";
    /// <summary>
    /// CreateAsync rejects a request whose initial content has any touched fields; a request with
    /// no initial content, or with an empty touched set, passes this check.
    /// </summary>
    internal const string InitialContentUnsupportedReason =
        "This backend creates the entry and the product core writes its first values with the save that follows.";
    /// <summary>
    /// Compared ordinally against the StoreId of every incoming reference, and used as the store of
    /// every ContentRef this class builds.
    /// </summary>
    private readonly string _storeId;
    /// <summary>
    /// Stamped on every Saved notice and every feed notice as the reporting backend.
    /// </summary>
    private readonly string _backendId;
    /// <summary>
    /// Consulted before any write: MayEdit through Refuses, MayCreate and MayDelete when a copy is
    /// replayed, MayRead for a thumbnail medium, and the creation gate for create and copy.
    /// </summary>
    private readonly IContentAccess _access;
    /// <summary>
    /// Every snapshot read and every provider write goes through this accessor's Read, ReadAsync
    /// and WriteAsync.
    /// </summary>
    private readonly IContentfulMountAccessor _mount;
    /// <summary>
    /// Invoked inside each write lambda, so the acting subject is resolved when the write runs, not
    /// when the adapter is built.
    /// </summary>
    private readonly Func<ActingSubject> _actor;
    /// <summary>
    /// May be null. Every direct Notify call uses the null-conditional operator, so without an
    /// observer no Saved notices are sent. Feed reports still pass it on to
    /// ContentChangeFeed.Report.
    /// </summary>
    private readonly IContentChanges? _changes;
    /// <summary>
    /// Decides both whether DeclaredOperations lists SetThumbnail and whether SetThumbnailAsync
    /// proceeds past its early rejection.
    /// </summary>
    private readonly bool _keepsTypeThumbnails;

    /// <summary>
    /// The reason a copy cannot be put at a position among its new siblings.
    /// </summary>
    internal const string CopyToPositionUnsupportedReason =
        "Contentful keeps no sibling order: an entry names its parent, never a place among " +
        "that parent's children, so a copy cannot be put at a position.";
    /// <summary>
    /// Returned by AddVersionAsync through Absent.
    /// </summary>
    internal const string AddVersionUnsupportedReason =
        "Contentful keeps no version history: an entry holds one draft per locale, so there " +
        "is no version to add. A locale's values are written by a save.";
    /// <summary>
    /// Returned by MoveToPositionAsync through Absent. A plain MoveAsync without a position is
    /// served.
    /// </summary>
    internal const string MoveToPositionUnsupportedReason =
        "Contentful keeps no sibling order: an entry names its parent, never a place among " +
        "that parent's children, so there is no position to move it to. Move it without a " +
        "position.";
    /// <summary>
    /// Returned by RemoveVersionAsync through Absent.
    /// </summary>
    internal const string RemoveVersionUnsupportedReason =
        "Contentful keeps no version history: an entry holds one draft per locale, so there " +
        "is no numbered version to remove. A locale's values are cleared by a save.";
    /// <summary>
    /// Returned by ChangeTypeAsync through Absent.
    /// </summary>
    internal const string ChangeTypeUnsupportedReason =
        "Contentful cannot change an entry's content type: the type is fixed when the entry " +
        "is created, and a different type means a new entry.";
    /// <summary>
    /// Shared by LockAsync and UnlockAsync, so both directions get the same rejection.
    /// </summary>
    internal const string LockUnsupportedReason =
        "Contentful has no editing lock: an entry is fenced by its version on every write, " +
        "and nothing marks it as held by one person.";
    /// <summary>
    /// MoveAsync rejects any request carrying a NewName with this reason, before it checks the
    /// store or the rights.
    /// </summary>
    internal const string MoveWithNewNameUnsupportedReason =
        "Contentful moves an entry by its parent link and names it by its display field: two " +
        "writes this store does not offer as one operation. Rename it, then move it.";
    /// <summary>
    /// Returned by ImportAsync through Absent.
    /// </summary>
    internal const string ImportUnsupportedReason =
        "This Contentful store does not import through the editing contracts: an entry is made " +
        "under its own sys.id by the mount's creation route, and a restore is the delete " +
        "receipt's own.";
    /// <summary>
    /// Returned by LinkTypeDefaultsAsync through Absent.
    /// </summary>
    internal const string BookkeepingUnsupportedReason =
        "Contentful keeps no type-defaults item: a content type's defaults live on the type " +
        "itself.";
    /// <summary>
    /// SetThumbnailAsync uses this as the undo reason when the write reports that an earlier
    /// thumbnail reference was replaced.
    /// </summary>
    internal const string ThumbnailUndoReason =
        "This bookkeeping write records no undo: a thumbnail set records none in any store.";
    /// <summary>
    /// SetThumbnailAsync returns this as soon as the store check passes, when the adapter was built
    /// without type thumbnails.
    /// </summary>
    internal const string ThumbnailsUnsupportedReason =
        "This Contentful mount keeps no component thumbnails: the host composed no " +
        "thumbnail store.";

    /// <summary>
    /// Initializes the adapter.
    /// </summary>
    /// <param name="storeId">The one store's identity.</param>
    /// <param name="backendId">The backend's name, for notices and the change feed.</param>
    /// <param name="access">The access policy every method must check.</param>
    /// <param name="mount">The stores' access to the provider for the resolved mount.</param>
    /// <param name="actor">The acting subject for each call.</param>
    /// <param name="changes">The observer told after each real change, or <see langword="null"/>.</param>
    /// <param name="graph">The authoring graph, or <see langword="null"/>: a copy then runs
    /// without referrer scans.</param>
    /// <param name="keepsTypeThumbnails">
    /// Whether the mount can set a content type's thumbnail.
    /// </param>
    public ContentfulMutations(
        string storeId,
        string backendId,
        IContentAccess access,
        IContentfulMountAccessor mount,
        Func<ActingSubject> actor,
        IContentChanges? changes = null,
        IContentBrowse? graph = null,
        bool keepsTypeThumbnails = false)
    {
        // Named throws ArgumentException for a null, empty or whitespace id and passes the
        // parameter name, so the caller sees which of the two ids was blank.
        _storeId = Named(storeId, nameof(storeId));
        _backendId = Named(backendId, nameof(backendId));
        // The policy, mount and actor are required; a null for any of them throws at construction
        // rather than at the first mutation.
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
        _actor = actor ?? throw new ArgumentNullException(nameof(actor));
        // The observer and the graph are optional: without the observer only the feed path
        // reports, and without the graph a copy runs without referrer scans.
        _changes = changes;
        _graph = graph;
        // Fixed for the adapter's life; both the capability list and SetThumbnailAsync read it.
        _keepsTypeThumbnails = keepsTypeThumbnails;
    }

    /// <summary>
    /// Exactly the structural mutations this backend can perform, each with its guarantee;
    /// the type thumbnail only when the mount keeps one.
    /// </summary>
    public IEnumerable<StoreOperationCapability> DeclaredOperations()
    {
        // The iterator builds the sequence again on each enumeration, and every capability it
        // yields is declared Atomic.
        yield return new StoreOperationCapability(
            ContentOperation.Move,
            OperationGuarantee.Atomic);
        yield return new StoreOperationCapability(
            ContentOperation.Rename,
            OperationGuarantee.Atomic);
        yield return new StoreOperationCapability(
            ContentOperation.Delete,
            OperationGuarantee.Atomic);
        yield return new StoreOperationCapability(
            ContentOperation.Restore,
            OperationGuarantee.Atomic);
        // Create and CreateWithIdentity are both served by CreateAsync; the second corresponds to
        // a request that sets RequestedItemId.
        yield return new StoreOperationCapability(
            ContentOperation.Create,
            OperationGuarantee.Atomic);
        yield return new StoreOperationCapability(
            ContentOperation.CreateWithIdentity,
            OperationGuarantee.Atomic);
        yield return new StoreOperationCapability(
            ContentOperation.Archive,
            OperationGuarantee.Atomic);
        // SetThumbnail is listed only when the mount keeps type thumbnails, matching the early
        // rejection in SetThumbnailAsync.
        if (_keepsTypeThumbnails)
            yield return new StoreOperationCapability(
                ContentOperation.SetThumbnail,
                OperationGuarantee.Atomic);
        // Copy is served by CopyAsync, and the replay of its receipt by ReplayCopyAsync.
        yield return new StoreOperationCapability(
            ContentOperation.Copy,
            OperationGuarantee.Atomic);
        yield return new StoreOperationCapability(
            ContentOperation.ArchiveRoot,
            OperationGuarantee.Atomic);
    }

    /// <inheritdoc />
    public string? ProposeName(string? requestedName) => ContentfulNames.Propose(requestedName);

    /// <inheritdoc />
    public async Task<MutationOutcome> CreateAsync(
        ContentCreation request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws instead of returning a rejection. Every other invalid request
        // below comes back as a Rejected outcome.
        ArgumentNullException.ThrowIfNull(request);

        // The parent must belong to this store and be an exact coordinate. A moving selector is
        // rejected as Validation, a foreign store as Applicability.
        var parentRef = request.Parent;
        if (!string.Equals(parentRef.StoreId, _storeId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                $"This backend owns {_storeId} and was handed {parentRef.StoreId}.");
        if (parentRef.IsMoving)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A creation names the exact parent coordinate; a moving selector is a lookup request.");

        // First values are written by the save that follows the creation, not with it.
        if (request.InitialContent is { TouchedFields.Count: > 0 })
            return Rejected(MutationOutcome.RejectionKind.Validation, InitialContentUnsupportedReason);

        // The key names a content type; the template is what it was derived from.
        var templateId = ContentfulIds.Template(request.TypeKey);
        // The key is accepted only when the snapshot maps the derived template id back to a
        // content type whose sys.id equals the key exactly. A missing snapshot or type makes the
        // comparison false, so the create is rejected.
        var templateExists = _mount.Read(provider => string.Equals(
            provider.Snapshot?.GetContentTypeForTemplate(templateId)?.Sys.Id,
            request.TypeKey, StringComparison.Ordinal));
        // Because this check runs before the creation gate, an unknown key is answered as
        // Applicability even for a subject who could not create anyway.
        if (!templateExists)
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                $"The type key is not one this store issued: {request.TypeKey}");

        // The creation gate runs only after the type is known, so it judges a request whose type
        // this store issued.
        if (!ContentCreationGate.Admits(_access, request))
            return Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "This subject may not create content here.");

        // Create never overwrites: a requested identity already in this store is refused
        // before it is spent.
        if (request.RequestedItemId is { } requested && _mount.Read(provider => provider.HoldsIdentity(requested)))
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "This store already holds an item with the requested identity; nothing was written.");

        // Exact gives the parent's address and locale at version 0.
        var parent = Exact(parentRef);
        // The identity is fixed before the write, either requested or a fresh Guid. That way the
        // receipt, the probe handle and the reports can all name it even when the write is not
        // acknowledged.
        var itemId = request.RequestedItemId ?? Guid.NewGuid();
        // Declared outside the try so that the code after it can inspect the provider's answer;
        // only the write itself is inside the try.
        ContentCreationOutcome outcome;
        try
        {
            // Any exception from the creation write goes to FromException. That method turns known
            // content exceptions into outcomes and lets any other exception propagate.
            outcome = await _mount.WriteAsync(
                provider => provider.CreateTemplateRootAsync(
                    _actor(),
                    new ContentTemplateRootCreateRequest(parent, templateId, itemId, request.Name),
                    cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception thrown)
        {
            // The failure is reported against the parent, because no created item is known yet.
            return FromException(ContentOperation.Create, parentRef, thrown);
        }

        // Success needs both an Acknowledged kind and a receipt. Any other kind, or an
        // acknowledgement without a receipt, falls through to the Uncertain answer below.
        if (outcome.Kind == ContentCreationOutcomeKind.Acknowledged && outcome.Receipt is { } receipt)
        {
            // For example, a request for identity a that is acknowledged as b gives the probe
            // contentful:create:a:acknowledged-b, with both ids in N format, that is 32 hex digits
            // without hyphens.
            if (receipt.CreatedCoordinate.Item.ItemId != itemId)
                // Acknowledged under another identity than the one requested: nothing is
                // claimed reversible, and the probe names both identities.
                return new MutationOutcome.Uncertain(
                    new MutationReceipt(
                        ContentOperation.Create,
                        parentRef,
                        new UndoAvailability.Unavailable(
                            "There is no undo for a creation acknowledged under another identity."),
                        null,
                        null,
                        false),
                    MutationProbeHandle.From(
                        $"contentful:create:{itemId:N}:acknowledged-" +
                        $"{receipt.CreatedCoordinate.Item.ItemId:N}"));
            // The created reference uses the requested id, which equals the acknowledged one at
            // this point, and the locale the receipt reports, unversioned.
            var createdRef = new ContentRef(
                _storeId, itemId, receipt.CreatedCoordinate.Locale, VersionSelector.Unversioned);

            // TypeOf resolves the template back to a type key and its IsPageType answer. When the
            // template does not resolve, it answers null with true.
            var (typeKey, onTheSpot) = TypeOf(templateId);
            // This image is only a fallback: ReportCreated prefers the image the snapshot holds
            // after the write. The parent is kept only when the second flag is true.
            ReportCreated(itemId, createdRef.Locale, new ChangeImage(
                request.Name,
                place: null, parent: onTheSpot ? parentRef.ItemId : Guid.Empty,
                typeKey: typeKey ?? request.TypeKey,
                isPage: typeKey is not null && onTheSpot));
            // Notified sends a Saved notice for the created reference. The undo token is the
            // revision the creation expected, and ForCreation's payload is what UndoCreationAsync
            // later checks against the touched reference.
            return Notified(
                new MutationOutcome.Succeeded(new MutationReceipt(
                    ContentOperation.Create,
                    createdRef,
                    new UndoAvailability.Available(receipt.ExpectedRevision),
                    RevisionToken.From(receipt.ExpectedRevision),
                    ContentfulStructuralPayload.ForCreation(itemId),
                    warnings: receipt.Warning is null ? null : new[] { receipt.Warning })),
                createdRef);
        }

        // With no acknowledged receipt, the probe names the intended id and the provider's partial
        // reason, or unacknowledged, for example contentful:create:<id>:unacknowledged. The
        // reference uses the parent's locale.
        var partial = outcome.PartialEvidence;
        return new MutationOutcome.Uncertain(
            new MutationReceipt(
                ContentOperation.Create,
                new ContentRef(_storeId, itemId, parentRef.Locale, VersionSelector.Unversioned),
                new UndoAvailability.Unavailable("There is no undo until the creation is confirmed."),
                null,
                null,
                false),
            MutationProbeHandle.From(
                $"contentful:create:{itemId:N}:" +
                (partial?.Reason ?? "unacknowledged")));
    }

    /// <summary>
    /// Reverses a creation: deletes the created entry, fenced on the revision the creation
    /// acknowledged.
    /// </summary>
    internal async Task<MutationOutcome> UndoCreationAsync(MutationReceipt receipt, CancellationToken cancellationToken)
    {
        // A null receipt throws; malformed receipts are rejected below.
        ArgumentNullException.ThrowIfNull(receipt);

        // Only the first touched reference is read, so the receipt is expected to name at least
        // one reference.
        var touched = receipt.Touched[0];
        // The payload must decode as a creation and name the same item as the touched reference. A
        // receipt from another operation, or one whose payload names another entry, is refused as
        // Applicability.
        if (!ContentfulStructuralPayload.TryReadCreation(receipt.ReplayPayload, out var createdId) ||
            createdId != touched.ItemId)
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This receipt carries no creation this backend can reverse.");

        // The fence comes from NewRevision first, then from an Available undo token. CreateAsync
        // sets both to the revision the creation expected.
        var revision = receipt.NewRevision?.Value ?? (receipt.Undo as UndoAvailability.Available)?.Token;
        // A blank fence is rejected as Validation, so the reversal never deletes without a
        // revision to check.
        if (string.IsNullOrWhiteSpace(revision))
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "This creation carries no revision to fence its reversal on.");

        // Store ownership, an exact coordinate and the right to edit are checked before anything
        // is read or written.
        if (Refuses(touched, out var refusal))
            return refusal!;

        try
        {
            // The image is read before the delete, because afterwards the snapshot can no longer
            // describe the entry.
            var held = HeldImageOf(touched.ItemId);
            // The deletion is fenced on the creation's revision, so an entry edited since it was
            // created does not match the fence. It uses recycle mode and does not take the subtree
            // flag that DeleteAsync sets.
            var deleted = await _mount.WriteAsync(
                provider => provider.DeleteAsync(
                    _actor(),
                    new ContentConditionalDeleteRequest(Exact(touched), revision, ContentDeleteMode.Recycle, false),
                    cancellationToken)).ConfigureAwait(false);
            // Anything other than an explicit Deleted of true, including a null result, counts as
            // dispatched but unconfirmed. It returns Uncertain with the probe
            // contentful:undo-create:<id>.
            if (deleted?.WriteReceipt?.Deleted != true)
                return new MutationOutcome.Uncertain(
                    new MutationReceipt(
                        ContentOperation.Undo,
                        touched,
                        new UndoAvailability.Unavailable(
                            "The reversal was dispatched but returned no deletion acknowledgement."),
                        null,
                        null,
                        false),
                    MutationProbeHandle.From($"contentful:undo-create:{touched.ItemId:N}"));

            // When the snapshot held no image, a blank one stands in; the subtree lists only the
            // entry itself.
            ReportDeleted(
                touched.ItemId,
                touched.Locale,
                held ?? new ChangeImage(null, null, Guid.Empty, null, false),
                [touched.ItemId]);
            // The reversal cannot itself be replayed. Notified sends a Saved notice because the
            // outcome succeeded.
            return Notified(
                new MutationOutcome.Succeeded(new MutationReceipt(
                    ContentOperation.Undo,
                    touched,
                    new UndoAvailability.Unavailable(
                        "A reversed creation is made again by a new create, not by replaying its reversal."))),
                touched);
        }
        catch (Exception thrown)
        {
            // Exceptions from the image read or the delete are mapped as an Undo of the touched
            // reference.
            return FromException(ContentOperation.Undo, touched, thrown);
        }
    }

    /// <inheritdoc />
    public Task<MutationOutcome> CreateFromBranchAsync(
        ContentBranchCreation request,
        CancellationToken cancellationToken = default) =>
        Absent(request, BranchUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> AddVersionAsync(
        ContentVersionCreation request,
        CancellationToken cancellationToken = default) =>
        Absent(request, AddVersionUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> MoveToPositionAsync(
        ContentPositionedMove request,
        CancellationToken cancellationToken = default) =>
        Absent(request, MoveToPositionUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> RemoveVersionAsync(
        ContentVersionRemoval request,
        CancellationToken cancellationToken = default) =>
        Absent(request, RemoveVersionUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> ChangeTypeAsync(
        ContentTypeChange request,
        CancellationToken cancellationToken = default) =>
        Absent(request, ChangeTypeUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> LockAsync(
        ContentRef version,
        CancellationToken cancellationToken = default) =>
        Absent(version, LockUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> UnlockAsync(
        ContentRef version,
        CancellationToken cancellationToken = default) =>
        Absent(version, LockUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> ImportAsync(
        ContentImport request,
        CancellationToken cancellationToken = default) =>
        Absent(request, ImportUnsupportedReason);

    /// <inheritdoc />
    public Task<MutationOutcome> LinkTypeDefaultsAsync(
        ContentTypeDefaultsLink request,
        CancellationToken cancellationToken = default) =>
        Absent(request, BookkeepingUnsupportedReason);

    /// <inheritdoc />
    public async Task<MutationOutcome> CopyAsync(
        ContentCopy request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws; each check below answers with a rejection, and all of them come
        // before any write.
        ArgumentNullException.ThrowIfNull(request);

        // A position and left-out items are refused before anything is made.
        if (request.Position is not null)
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                CopyToPositionUnsupportedReason);

        // Any excluded id refuses the whole copy, even one that names nothing in the subtree.
        if (request.ExcludedItemIds.Count > 0)
            return Rejected(MutationOutcome.RejectionKind.Applicability, CopyExcludingUnsupportedReason);

        // One store owns both coordinates.
        if (!string.Equals(request.Parent.StoreId, _storeId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                $"This backend owns {_storeId} and was handed {request.Parent.StoreId}.");
        // The parent was already checked against this store, so this check also pins the source to
        // this store.
        if (!string.Equals(request.Source.StoreId, request.Parent.StoreId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A copy names one store for its source and its parent; copying across content " +
                "stores is not a designed feature.");
        // A moving parent selector is rejected as Validation, the same as in a creation.
        if (request.Parent.IsMoving)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A copy names the exact parent coordinate; a moving selector is a lookup request.");

        // A copy needs the same creation right as a create at the parent.
        if (!ContentCreationGate.Admits(_access, request))
            return Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "This subject may not create content here.");

        // The referrer scan reads one entry's incoming links through the graph, when one was wired.
        var parentLocale = request.Parent.Locale;
        // The graph and the parent's locale are copied into locals that the delegate below
        // captures.
        var graph = _graph;
        // Without a graph the delegate is null and the provider copies without referrer scans.
        // Otherwise each call reads one item's referrers in the parent's locale, unversioned,
        // capped at maxItems.
        var referrers = graph is null
            ? null
            : new Func<Guid, int, CancellationToken, Task<ContentLinkAnswer>>(
                (itemId, maxItems, token) => ContentLinkReads.ReadAsync(
                    graph,
                    new ContentRef(_storeId, itemId, parentLocale, VersionSelector.Unversioned),
                    ContentLinkDirection.Referrers,
                    maxItems,
                    token));
        // Declared outside the try so that CopyAnswer can use the result after it.
        ContentfulEntryCopy copy;
        try
        {
            // The requested name goes through ProposeName, and the descendants flag and the
            // requested identities pass to the provider unchanged.
            copy = await _mount.WriteAsync(
                provider => provider.CopyEntryAsync(
                    _actor(),
                    new ContentfulCopyRequest(
                        Exact(request.Source),
                        Exact(request.Parent),
                        ProposeName(request.Name),
                        request.IncludeDescendants,
                        request.RequestedIdentities),
                    referrers,
                    cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception thrown)
        {
            // A failed copy is reported against the parent, because no copy is known to exist.
            return FromException(ContentOperation.Copy, request.Parent, thrown);
        }

        // The per-item flag is written into the receipt's payload; CopiesMadeBy reads it back
        // later.
        return CopyAnswer(copy, request.IsPerItem, request.Parent);
    }

    /// <summary>
    /// The identities a per-item copy of this store made, read from its receipt's payload,
    /// each beside the source it was made from, the root first; any other receipt answers none.
    /// </summary>
    public IReadOnlyList<ContentCopyIdentity> CopiesMadeBy(MutationReceipt receipt)
    {
        // A null receipt throws; every other kind of receipt that does not fit answers an empty
        // list.
        ArgumentNullException.ThrowIfNull(receipt);

        // An empty list answers each of these cases: another operation, no touched reference,
        // another store, an unreadable payload, an undone (Unmade) copy, or a copy that was not
        // per item.
        if (receipt.Operation != ContentOperation.Copy ||
            receipt.Touched.Count == 0 ||
            !string.Equals(receipt.Touched[0].StoreId, _storeId, StringComparison.Ordinal) ||
            !ContentfulCopyPayload.TryRead(receipt.ReplayPayload, out var payload) ||
            payload!.Kind != ContentfulCopyPayloadKind.Made ||
            !payload.PerItem)
            return [];

        // The sort key is 0 for the root and 1 for the rest, and OrderBy is stable. Entries at
        // depths 1, 0, 1 therefore come out as the root, then the two others in payload order.
        return [.. payload.Entries.OrderBy(entry => entry.Depth == 0 ? 0 : 1).Select(entry => new ContentCopyIdentity(
            entry.SourceItemId,
            new ContentRef(_storeId, entry.ItemId, entry.Locale, VersionSelector.Unversioned)))];
    }

    /// <summary>
    /// Replays a copy's receipt: a copy that was undone is made again, and a made copy is
    /// removed, fenced on the revision of its root.
    /// </summary>
    internal async Task<MutationOutcome> ReplayCopyAsync(MutationReceipt receipt, CancellationToken cancellationToken)
    {
        // A null receipt throws. A payload that is not a copy is rejected before the touched
        // reference is read.
        ArgumentNullException.ThrowIfNull(receipt);
        if (!ContentfulCopyPayload.TryRead(receipt.ReplayPayload, out var payload))
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This receipt carries no copy this backend can replay.");
        // Only the first touched reference is read; it must belong to this store.
        var touched = receipt.Touched[0];
        if (!string.Equals(touched.StoreId, _storeId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This receipt was not issued by this backend.");

        // An undone copy is made again; the subject must be allowed to create at each parent.
        if (payload!.Kind == ContentfulCopyPayloadKind.Unmade)
        {
            // Before the copy is remade, every entry must pass MayCreate at its recorded parent.
            // The first refusal rejects the whole replay, before anything is written.
            foreach (var made in payload.Entries.Select(RefOfCopy))
            {
                // ParentRefOf finds the entry in the same payload by item id and builds a
                // reference to its recorded parent, unversioned.
                if (!_access.MayCreate(ParentRefOf(made, payload), null, null))
                    return Rejected(
                        MutationOutcome.RejectionKind.Authorization,
                        "This subject may not create content here.");
            }

            // Declared outside the try so that CopyAnswer can use the result after it.
            ContentfulEntryCopy restored;
            try
            {
                // The provider remakes the copy from the recorded entries, with their identities,
                // parents and revisions.
                restored = await _mount.WriteAsync(
                    provider => provider.RemakeCopyAsync(
                        _actor(),
                        payload.Entries,
                        cancellationToken)).ConfigureAwait(false);
            }
            catch (Exception thrown)
            {
                // A failed remake is reported as a Copy against the touched reference.
                return FromException(ContentOperation.Copy, touched, thrown);
            }

            // The remade copy is answered like a fresh copy, so its receipt carries a Made payload
            // and can be undone again.
            return CopyAnswer(restored, payload.PerItem, touched);
        }

        // Removal needs MayDelete on every made entry. The first refusal rejects the replay before
        // anything is deleted.
        foreach (var made in payload.Entries.Select(RefOfCopy))
        {
            if (!_access.MayDelete(made, null))
                return Rejected(
                    MutationOutcome.RejectionKind.Authorization,
                    "This subject may not remove what the copy made; nothing was deleted.");
        }

        // The root's image is captured before the write, and its revision fences the removal.
        var firstMade = payload.Entries.FirstOrDefault(entry => entry.Depth == 0);
        // The root's image is read before the write so that the deletion report can still describe
        // it afterwards.
        var heldRoot = firstMade is null ? null : HeldImageOf(firstMade.ItemId);
        // The fence is the receipt's NewRevision, else the revision recorded for the root. It
        // stays null when the payload has no entry at depth 0.
        string? rootFence = null;
        var rootMade = payload.Entries.FirstOrDefault(entry => entry.Depth == 0);
        if (rootMade is not null)
            rootFence = receipt.NewRevision?.Value ?? rootMade.Revision;
        ContentfulCopyReversal reversal;
        try
        {
            // The provider receives every recorded entry and the root fence, and answers with what
            // it deleted and where it stopped.
            reversal = await _mount.WriteAsync(
                provider => provider.UndoCopyAsync(
                    _actor(),
                    payload.Entries,
                    rootFence,
                    cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception thrown)
        {
            // Exceptions from the removal are mapped as an Undo against the touched reference.
            return FromException(ContentOperation.Undo, touched, thrown);
        }

        // One Saved notice per deleted entry, sent before the feed reports.
        foreach (var entry in reversal.Deleted)
            _changes?.Notify(new ChangeNotice(
                RefOfCopy(entry),
                ContentChangeKind.Saved,
                _backendId));
        // The feed report folds the deleted entries under the root, when the root is among them.
        ReportCopyDeleted(reversal.Deleted, heldRoot);

        // What the copy made but the undo could not remove is reported as a partial outcome.
        var stop = reversal.Stop;
        // A stop means part of the copy is still in the space, so the outcome is Partial rather
        // than Succeeded.
        if (stop is not null)
        {
            // Entries are matched to deletions by item id; the names of those still standing are
            // kept in payload order.
            var remainingNames = payload.Entries
                .Where(entry => reversal.Deleted.All(deleted => deleted.ItemId != entry.ItemId))
                .Select(entry => entry.Name)
                .ToArray();
            // The first remaining step is the stop's own text, with no receipt.
            var remaining = new List<MutationStep>
            {
                new(stop, null),
            };
            // A Not deleted line is added only when more than one name remains; a single leftover
            // is described by the stop alone.
            if (remainingNames.Length > 1)
                remaining.Add(new MutationStep($"Not deleted: {CopyNames(remainingNames)}."));
            // The done step lists the deleted names; its receipt cannot be replayed.
            return new MutationOutcome.Partial(
                new MutationStep[]
                {
                    new(
                        $"Deleted {CopyNames(reversal.Deleted.Select(entry => entry.Name))}.",
                        new MutationReceipt(
                            ContentOperation.Undo,
                            touched,
                            new UndoAvailability.Unavailable("A half-completed reversal is reviewed, not replayed."))),
                },
                remaining);
        }

        // Success is recorded as a Copy with an Unmade payload and the undo token uncopied:<root
        // id>. Replaying this receipt therefore takes the remake branch above and puts the copy
        // back. When the provider saw only visible entries, a warning says unseen links may
        // remain.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Copy,
            touched,
            new UndoAvailability.Available($"uncopied:{touched.ItemId:N}"),
            replayPayload: ContentfulCopyPayload.Write(
                ContentfulCopyPayloadKind.Unmade,
                payload.PerItem,
                payload.Entries),
            warnings: reversal.VisibleOnly
                ? new[] { "Entries you may not read may still link what the copy made." }
                : null));
    }

    /// <summary>
    /// Turns a provider copy result into an outcome. Every made entry first gets a Saved notice and
    /// a Created feed report; then the outcome depends on whether and where the copy stopped.
    /// </summary>
    private MutationOutcome CopyAnswer(
        ContentfulEntryCopy copy,
        bool perItem,
        ContentRef asked)
    {
        // One notice per entry made.
        foreach (var made in copy.Made)
            _changes?.Notify(new ChangeNotice(
                RefOfCopy(made),
                ContentChangeKind.Saved,
                _backendId));

        // The fallback image keeps the parent only for the root entry, at depth 0; deeper entries
        // get an empty parent.
        foreach (var made in copy.Made)
            ReportCreated(
                made.ItemId,
                made.Locale,
                new ChangeImage(
                    made.Name,
                    place: null, parent: made.Depth == 0 ? made.ParentItemId : Guid.Empty,
                    typeKey: made.ContentTypeId,
                    isPage: IsPageTypeKey(made.ContentTypeId)));
        // Warnings are gathered in this order: block reasons, provider notices, then each made
        // entry's own warning.
        var warnings = copy.Blocks.Select(block => block.Reason)
            .Concat(copy.Notices)
            .Concat(copy.Made.Where(entry => entry.Warning is not null).Select(entry => entry.Warning!))
            .ToArray();
        // With no stop, the receipt names the root, undo is fenced on the root's revision, and the
        // payload records every made entry as Made.
        if (copy.Stop is null)
        {
            // The receipt names the copied root.
            var rootMade = copy.Made.FirstOrDefault(entry => entry.Depth == 0) ?? copy.Made[0];
            // When no entry is at depth 0, the first made entry stands in as the root.
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.Copy,
                RefOfCopy(rootMade),
                new UndoAvailability.Available(rootMade.Revision),
                RevisionToken.From(rootMade.Revision),
                ContentfulCopyPayload.Write(ContentfulCopyPayloadKind.Made, perItem, copy.Made),
                warnings: warnings.Length == 0 ? null : warnings));
        }

        // The stop is not null from here on.
        var stop = copy.Stop;
        // Nothing was made. A certain stop is an Applicability rejection with its reason. An
        // uncertain stop is Uncertain with the probe contentful:copy:<asked id>:unconfirmed.
        if (copy.Made.Count == 0)
        {
            if (!stop.Uncertain)
                return Rejected(MutationOutcome.RejectionKind.Applicability, stop.Reason);
            return new MutationOutcome.Uncertain(
                new MutationReceipt(
                    ContentOperation.Copy,
                    asked,
                    new UndoAvailability.Unavailable("There is no undo until the copy is confirmed."),
                    null,
                    null,
                    false),
                MutationProbeHandle.From($"contentful:copy:{asked.ItemId:N}:unconfirmed"));
        }

        // Part of the copy stands: the first entry made is the receipt, and the stop and the
        // shortfall are said, each on its own line.
        var root = copy.Made[0];
        // The first remaining step is the stop's reason.
        var remaining = new List<MutationStep>
        {
            new(stop.Reason),
        };
        // The shortfall is planned minus made, less one when the stop is uncertain. For example,
        // with 5 planned and 2 made, an uncertain stop gives 2 and a certain one gives 3. Either
        // way this prints the plural form.
        var unmade = copy.Planned - copy.Made.Count - (stop.Uncertain ? 1 : 0);
        if (unmade > 0)
            remaining.Add(new MutationStep(unmade == 1
                ? "One more entry of the copy was not made."
                : $"{unmade.ToString(System.Globalization.CultureInfo.InvariantCulture)} more entries of the copy were not made."));
        // The partial receipt is built on the first made entry, Made[0], and records every made
        // entry, so undoing it removes what was made.
        return new MutationOutcome.Partial(
            new MutationStep[]
            {
                new(
                    $"Made {CopyNames(copy.Made.Select(entry => entry.Name))}.",
                    new MutationReceipt(
                        ContentOperation.Copy,
                        RefOfCopy(root),
                        new UndoAvailability.Available(root.Revision),
                        RevisionToken.From(root.Revision),
                        ContentfulCopyPayload.Write(ContentfulCopyPayloadKind.Made, perItem, copy.Made),
                        warnings: warnings.Length == 0 ? null : warnings)),
            },
            remaining);
    }

    /// <summary>
    /// With an entry at depth 0, one Deleted notice is sent for that page, listing its id first and
    /// then the other deleted ids in their given order. Without one, each entry gets its own
    /// notice.
    /// </summary>
    private void ReportCopyDeleted(
        IReadOnlyList<ContentfulCopiedEntry> deleted,
        ChangeImage? heldPage)
    {
        // One notice for the copied page, carrying every id that left with it; without a
        // page, one notice per entry.
        if (deleted.Count == 0)
            return;
        // The page is the entry at depth 0; only when none was deleted does each entry get its own
        // notice.
        var page = deleted.FirstOrDefault(entry => entry.Depth == 0);
        if (page is not null)
        {
            // The image read before the write is preferred. Otherwise one is built from the page's
            // record, with the parent kept because the page is at depth 0.
            var pageHeld = heldPage ?? new ChangeImage(
                page.Name,
                place: null, parent: page.Depth == 0 ? page.ParentItemId : Guid.Empty,
                typeKey: page.ContentTypeId,
                isPage: IsPageTypeKey(page.ContentTypeId));
            // For example, deleted entries P, A and B with P at depth 0 give one notice for P with
            // the subtree list P, A, B.
            ReportDeleted(page.ItemId, page.Locale, pageHeld, [page.ItemId, ..deleted
                .Where(entry => entry.ItemId != page.ItemId)
                .Select(entry => entry.ItemId)]);
            return;
        }

        // No entry here is at depth 0, so each fallback image carries an empty parent.
        foreach (var entry in deleted)
        {
            var held = new ChangeImage(
                entry.Name,
                place: null, parent: entry.Depth == 0 ? entry.ParentItemId : Guid.Empty,
                typeKey: entry.ContentTypeId,
                isPage: IsPageTypeKey(entry.ContentTypeId));
            ReportDeleted(entry.ItemId, entry.Locale, held, [entry.ItemId]);
        }
    }

    /// <summary>
    /// Every copied entry is referenced in this store at its recorded locale, unversioned.
    /// </summary>
    private ContentRef RefOfCopy(ContentfulCopiedEntry entry) =>
        new(_storeId, entry.ItemId, entry.Locale, VersionSelector.Unversioned);

    /// <summary>
    /// Looks up the entry by item id in the same payload and returns its recorded parent, at the
    /// entry's locale.
    /// </summary>
    private ContentRef ParentRefOf(ContentRef made, ContentfulCopyPayload payload)
    {
        // First throws when no entry has that id. Callers pass references built from this
        // payload's own entries.
        var entry = payload.Entries.First(candidate => candidate.ItemId == made.ItemId);
        return new ContentRef(_storeId, entry.ParentItemId, entry.Locale, VersionSelector.Unversioned);
    }

    /// <summary>
    /// Quotes each name and joins them with a comma and a space; A and B give 'A', 'B'.
    /// </summary>
    private static string CopyNames(IEnumerable<string> names) =>
        string.Join(", ", names.Select(name => $"'{name}'"));

    /// <inheritdoc />
    public async Task<MutationOutcome> MoveAsync(
        ContentMove request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws; the checks below return rejections in order: new name, store
        // mismatch, then Refuses on the target.
        ArgumentNullException.ThrowIfNull(request);

        if (request.NewName is not null)
            return Rejected(MutationOutcome.RejectionKind.Applicability, MoveWithNewNameUnsupportedReason);
        // The target and the new parent must name one store; Refuses then pins the target to this
        // store.
        if (!string.Equals(request.Target.StoreId, request.NewParent.StoreId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A move names one store for both coordinates; moving across content stores is not a designed feature.");

        // Ownership, an exact coordinate and MayEdit on the target are checked before the parent
        // is read.
        if (Refuses(request.Target, out var refusal))
            return refusal!;

        // The snapshot read just below is outside the try, so only the failures of the move write
        // itself are mapped by FromException.
        var target = Exact(request.Target);
        // The old parent is read first: the receipt carries it for the reversal.
        var before = await _mount.ReadAsync(
            provider => provider.GetEditableSnapshotAsync(
                _actor(), target, Array.Empty<Guid>(), cancellationToken)).ConfigureAwait(false);
        // Without a readable parent link the move is refused as Validation, because the receipt
        // could not record where the entry came from.
        if (before?.ParentId is not { } oldParent)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "This entry has no readable parent link, so a move could not be reversed.");

        // Only the move write and the reporting after it are inside the try.
        try
        {
            // The caller's expected revision fences the move; a stale one surfaces as a
            // ContentRevisionConflictException, which becomes a Conflict.
            var expected = request.ExpectedRevision.Value;
            // The new parent is passed as an exact coordinate at version 0.
            var result = await _mount.WriteAsync(
                provider => provider.MoveAsync(
                    _actor(),
                    new ContentMoveRequest(target, Exact(request.NewParent)),
                    expected,
                    cancellationToken)).ConfigureAwait(false);
            // The move is reported only after the write returns. The report names the old parent
            // that was read before the move.
            ReportMoved(request.Target, before.Header?.Name, oldParent, request.NewParent.ItemId);
            // ForMove records the old parent in the payload so that a reversal can move the entry
            // back; Notified sends a Saved notice on success.
            return Notified(FromReceipt(
                ContentOperation.Move,
                request.Target,
                result,
                ContentfulStructuralPayload.ForMove(oldParent)),
                request.Target);
        }
        catch (Exception thrown)
        {
            // Failures are reported against the target as a Move.
            return FromException(ContentOperation.Move, request.Target, thrown);
        }
    }

    /// <inheritdoc />
    public async Task<MutationOutcome> RenameAsync(
        ContentRename request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws; Refuses then checks store ownership, an exact coordinate and
        // MayEdit.
        ArgumentNullException.ThrowIfNull(request);

        if (Refuses(request.Target, out var refusal))
            return refusal!;

        // Both rename routes below use the same exact target, at version 0.
        var target = Exact(request.Target);
        // The editing-view route answers with the name it replaced; when it answers nothing,
        // the fenced rename below runs instead.
        try
        {
            // The editing-view route answers with a receipt and the name it replaced, or null when
            // it did not take the rename.
            var unfenced = await _mount.WriteAsync(
                provider => provider.RenameFromEditingViewAsync(
                    _actor(),
                    target,
                    request.NewName,
                    request.ExpectedRevision.Value,
                    cancellationToken)).ConfigureAwait(false);
            // When the route answered, its receipt and the replaced name become the outcome, and
            // the fenced route is not tried.
            if (unfenced is { } renamed)
            {
                // The replaced name goes into the payload so that a reversal can restore it.
                var (receipt, previousName) = renamed;
                ReportRenamed(request.Target, previousName, request.NewName);
                return Notified(FromReceipt(
                    ContentOperation.Rename,
                    request.Target,
                    receipt,
                    ContentfulStructuralPayload.ForRename(previousName)),
                    request.Target);
            }
        }
        catch (Exception thrown)
        {
            // An exception from the editing-view route ends the rename; the fenced route is not
            // tried after a failure.
            return FromException(ContentOperation.Rename, request.Target, thrown);
        }

        // The fenced route needs the name it replaces, so the reversal can put it back.
        var before = await _mount.ReadAsync(
            provider => provider.GetEditableSnapshotAsync(
                _actor(), target, Array.Empty<Guid>(), cancellationToken)).ConfigureAwait(false);
        // A missing snapshot or header is refused as Validation, because the old name could not be
        // recorded for a reversal.
        if (before?.Header is null)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "This entry's current name is not readable, so a rename could not be reversed.");

        // Declared outside the try; the fenced write is assigned inside it.
        ContentConditionalWriteReceipt result;
        try
        {
            // The caller's expected revision fences this write as well.
            var expected = request.ExpectedRevision.Value;
            result = await _mount.WriteAsync(
                provider => provider.RenameAsync(
                    _actor(),
                    target,
                    request.NewName,
                    expected,
                    cancellationToken)).ConfigureAwait(false);
            // The rename is reported with the name read before the write.
            ReportRenamed(request.Target, before.Header.Name, request.NewName);
            // ForRename records the old name; FromReceipt offers undo only when the write returned
            // a revision.
            return Notified(FromReceipt(
                ContentOperation.Rename,
                request.Target,
                result,
                ContentfulStructuralPayload.ForRename(before.Header.Name)),
                request.Target);
        }
        catch (Exception thrown)
        {
            // Failures of the fenced rename are reported against the target.
            return FromException(ContentOperation.Rename, request.Target, thrown);
        }
    }

    /// <inheritdoc />
    public async Task<MutationOutcome> DeleteAsync(
        ContentDeletion request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws; Refuses then checks store ownership, an exact coordinate and
        // MayEdit.
        ArgumentNullException.ThrowIfNull(request);

        if (Refuses(request.Target, out var refusal))
            return refusal!;

        // The exact target, at version 0, is what the subtree delete receives.
        var target = Exact(request.Target);
        // The page's image is captured before it leaves.
        var rootImage = HeldImageOf(request.Target.ItemId);

        // Declared outside the try; the provider's result is assigned inside it.
        ContentfulSubtreeDeletion deletion;
        try
        {
            // A permanent request maps to a hard delete and any other to recycle mode. The final
            // flag is true here, unlike in UndoCreationAsync.
            deletion = await _mount.WriteAsync(
                provider => provider.DeleteSubtreeAsync(
                    _actor(),
                    new ContentConditionalDeleteRequest(
                        target,
                        request.ExpectedRevision.Value,
                        request.IsPermanent ? ContentDeleteMode.Hard : ContentDeleteMode.Recycle,
                        true),
                    cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception thrown)
        {
            // Nothing is reported when the delete throws; the exception alone decides the outcome.
            return FromException(ContentOperation.Delete, request.Target, thrown);
        }

        // One Saved notice per deleted entry. RefOf reuses the target reference for the target
        // itself, and builds the target's store, locale and version for the others.
        foreach (var entry in deletion.Deleted)
        {
            _changes?.Notify(new ChangeNotice(
                RefOf(request.Target, entry.ItemId),
                ContentChangeKind.Saved,
                _backendId));
        }

        // Feed reports are sent whether or not the delete stopped part way.
        ReportDeletions(request.Target, deletion, rootImage);

        // A delete with no stop is answered as a whole; a stopped one lists what was done and what
        // remains.
        return deletion.Stop is null
            ? DeletedWhole(request, deletion)
            : Stopped(request, deletion, deletion.Stop);
    }

    /// <summary>
    /// Reports what a deletion removed: one notice for the whole subtree when it finished,
    /// otherwise one notice per deleted tree, each seeded with its root's image.
    /// </summary>
    private void ReportDeletions(
        ContentRef target,
        ContentfulSubtreeDeletion deletion,
        ChangeImage? rootImage)
    {
        // When nothing was deleted, no feed notice is sent.
        if (deletion.Deleted.Count == 0)
            return;
        // With no stop, one notice covers the whole subtree.
        if (deletion.Stop is null)
        {
            // The whole subtree left, so its root carries every other id.
            var removed = RestoreOrder(deletion.Deleted);
            // The root is the target when it was deleted, otherwise the first entry in restore
            // order, which is the shallowest.
            var root = removed.FirstOrDefault(entry => entry.ItemId == target.ItemId) ?? removed[0];
            // The image captured before the write is preferred; ImageOfDeleted falls back to the
            // entry's backup, or its name alone.
            var image = rootImage ?? ImageOfDeleted(root);
            // The subtree list starts with the root, then the other ids in restore order.
            var subtree = new List<Guid> { root.ItemId };
            subtree.AddRange(removed.Where(entry => entry.ItemId != root.ItemId)
                .Select(entry => entry.ItemId));
            ReportDeleted(root.ItemId, target.Locale, image, subtree);
            return;
        }

        // After a stop, each connected tree of deleted entries gets its own notice.
        foreach (var tree in DeletedTrees(deletion.Deleted))
        {
            var removed = RestoreOrder(tree);
            // Restore order puts the shallowest entry of the tree first, and that entry becomes
            // the notice's root.
            var root = removed[0];
            // The image captured before the write is used only for the tree rooted at the target
            // itself.
            ReportDeleted(
                root.ItemId,
                target.Locale,
                root.ItemId == target.ItemId && rootImage is not null ? rootImage : ImageOfDeleted(root),
                removed.Select(entry => entry.ItemId).ToArray());
        }
    }

    /// <summary>
    /// A backup yields its full image; without one, only the name is known, with an empty parent
    /// and no type.
    /// </summary>
    private ChangeImage ImageOfDeleted(ContentfulDeletedEntry entry) =>
        entry.Backup is { } backup
            ? BackupImage(backup)
            : new ChangeImage(entry.Name, null, Guid.Empty, null, isPage: false);

    /// <summary>
    /// Builds the outcome of a delete that finished. Warnings are gathered first, then the receipt
    /// offers undo only when every entry has a backup and the delete was not permanent.
    /// </summary>
    private static MutationOutcome DeletedWhole(ContentDeletion request, ContentfulSubtreeDeletion deletion)
    {
        // The warnings list may stay empty, in which case the receipt carries null instead.
        var warnings = new List<string>();
        // Counts entries below the root that are not owned blocks. A root with 2 child pages and 1
        // owned block counts 2, which gives "the entry and the 2 pages below it were deleted
        // outright".
        var withPages = deletion.Deleted.Count(entry => entry.Depth > 0 && !entry.OwnedBlock);
        // The no-recycle-bin warning is added only when the request was not permanent, because
        // only such a request asked for recycling.
        if (!request.IsPermanent)
            warnings.Add(withPages == 0
                ? "This store has no recycle bin; the entry was deleted outright."
                : "This store has no recycle bin; the entry and the " +
                    $"{withPages.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                    (withPages == 1 ? "page" : "pages") + " below it were deleted outright.");
        // Owned blocks deleted with the entry, and blocks kept behind.
        warnings.AddRange(OwnBlocksSentences(deletion));
        // Restore order puts the root first, which is the order the undo payload needs.
        var whole = RestoreOrder(deletion.Deleted);
        // Undo needs a backup for every deleted entry; a single entry without one makes the whole
        // delete irreversible.
        var undoable = whole.All(entry => entry.Backup is not null);
        // Undo notices are shown only when a restore is possible. The root's notice is shown
        // alone; any other is prefixed with its name and "(below it)".
        if (undoable && !request.IsPermanent)
            foreach (var entry in whole.Where(entry => entry.UndoNotice is not null))
                warnings.Add(entry.Depth == 0
                    ? entry.UndoNotice!
                    : $"'{entry.Name}' (below it): {entry.UndoNotice}");
        // Orphans are entries added under a deleted page while the delete ran; each gets its own
        // warning.
        warnings.AddRange(deletion.Orphans.Select(name =>
            $"'{name}' was added below a deleted page while the delete ran and still names it as its " +
            "parent; move it or delete it."));
        // The provider's sweep failure, when it reports one, is passed on as a warning.
        if (deletion.SweepFailure is { } sweepFailure)
            warnings.Add(sweepFailure);
        // When the provider could see only visible entries, a warning says unseen children may
        // remain.
        if (deletion.Coverage == ContentfulSubtreeCoverage.VisibleOnly)
            warnings.Add("Entries you may not read may still name a deleted page as their parent.");
        // A permanent or not fully backed-up delete succeeds with no undo.
        if (!undoable || request.IsPermanent)
            return new MutationOutcome.Succeeded(new MutationReceipt(
                ContentOperation.Delete,
                request.Target,
                new UndoAvailability.Unavailable("This delete kept nothing to restore from."),
                warnings: warnings.Count == 0 ? null : warnings));

        // The fence payload lists every backup in restore order. RestoreAsync requires the first
        // backup to be the target.
        var fence = ContentfulStructuralPayload.ForDeletions([.. whole.Select(entry => entry.Backup!)]);
        // The same payload serves as the undo token and as the replay payload.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Delete,
            request.Target,
            new UndoAvailability.Available(fence),
            replayPayload: fence,
            warnings: warnings.Count == 0 ? null : warnings));
    }

    /// <summary>
    /// Builds the outcome of a delete that stopped part way: the done steps first, then the
    /// remaining ones; with nothing done, a single outcome chosen by the stop's kind.
    /// </summary>
    private MutationOutcome Stopped(
        ContentDeletion request,
        ContentfulSubtreeDeletion deletion,
        ContentfulSubtreeStop stop)
    {
        // Done steps are collected first; an empty list switches to the single-outcome answers
        // below.
        var done = new List<MutationStep>();
        // When nothing was permanent and every deleted entry has a backup, each connected tree
        // gets its own restorable step.
        if (deletion.Deleted.Count > 0 && !request.IsPermanent && deletion.Deleted.All(
            entry => entry.Backup is not null))
            done.AddRange(DeletedTrees(deletion.Deleted).Select(tree => new MutationStep(
                $"Deleted {Names(tree.Select(entry => entry.Name))}.",
                DeletedTreeReceipt(request.Target, RestoreOrder(tree)))));
        else if (deletion.Deleted.Count > 0)
        {
            // A permanent delete, or one without a capture of every entry, keeps nothing to put back.
            done.Add(new MutationStep(
                $"Deleted {Names(deletion.Deleted.Select(entry => entry.Name))}.",
                new MutationReceipt(
                    ContentOperation.Delete,
                    RefOf(request.Target, RestoreOrder(deletion.Deleted)[0].ItemId),
                    new UndoAvailability.Unavailable("This delete kept nothing to restore from."))));
        }

        // An Unpublished stop with a revision adds a step with a token. Its text is "The entry was
        // unpublished." only when nothing was deleted and a single entry was planned.
        if (stop.Kind == ContentfulSubtreeStopKind.Unpublished && stop.UnpublishedRevision is { } revision)
            done.Add(new MutationStep(
                deletion.Deleted.Count == 0 && deletion.Planned == 1
                    ? "The entry was unpublished."
                    : $"'{stop.EntryName}' was unpublished.",
                new MutationReceipt(
                    ContentOperation.Unpublish,
                    RefOf(request.Target, stop.EntryItemId),
                    new UndoAvailability.Unavailable("A half-completed delete is not reversible by replay."),
                    RevisionToken.From(revision))));

        // With nothing done: a child that appeared is a Validation rejection, a conflict is a
        // Conflict without a token, and any other kind goes through FromException.
        if (done.Count == 0)
        {
            switch (stop.Kind)
            {
                case ContentfulSubtreeStopKind.ChildAppeared:
                    return Rejected(
                        MutationOutcome.RejectionKind.Validation,
                        $"{stop.Reason} Nothing was deleted.");
                case ContentfulSubtreeStopKind.Conflict:
                    return new MutationOutcome.Conflict(null, default);
                default:
                    // The stop's own error is used when present; otherwise a ContentWriteException
                    // built from the reason, which FromException answers as an Applicability
                    // rejection.
                    return FromException(
                        ContentOperation.Delete,
                        request.Target,
                        stop.Error ?? new ContentWriteException(stop.Reason));
            }
        }

        // The first remaining step always explains the stop.
        var remaining = new List<MutationStep>();
        // The stop's reason is used unless a single planned entry was only unpublished, with
        // nothing deleted. That case gets ChangedWhileDeletingStep when the space changed during
        // the delete, or the plain draft sentence otherwise.
        remaining.Add(new(
            deletion.Deleted.Count != 0 || deletion.Planned != 1
            || stop.Kind != ContentfulSubtreeStopKind.Unpublished
                ? stop.Reason
                : stop.Error is CmaEntryDeletePartialFailureException { ChangedInSpace: true }
                    ? ChangedWhileDeletingStep
                    : "The entry was not deleted; it is now an unpublished draft."));
        // The stopped entry's own name is left out, because the first remaining step already
        // speaks for it.
        var unmade = deletion.NotDeleted
            .Where(name => !string.Equals(name, stop.EntryName, StringComparison.Ordinal)).ToArray();
        if (unmade.Length > 0)
            remaining.Add(new MutationStep($"Not deleted: {Names(unmade)}."));
        // Each block kept behind gets a step of its own.
        remaining.AddRange(deletion.KeptBlocks.Select(kept => new MutationStep(kept)));
        // When the provider could see only visible entries, a remaining step says unseen children
        // may remain.
        if (deletion.Coverage == ContentfulSubtreeCoverage.VisibleOnly)
            remaining.Add(new MutationStep(
                "Entries you may not read may still name a deleted page as their parent."));
        return new MutationOutcome.Partial(done, remaining);
    }

    /// <summary>
    /// Yields one sentence about the owned blocks deleted with the entry, in restore order, then
    /// the provider's sentences about blocks it kept.
    /// </summary>
    private static IEnumerable<string> OwnBlocksSentences(ContentfulSubtreeDeletion deletion)
    {
        // Only entries marked as owned blocks are named here.
        var owned = RestoreOrder(deletion.Deleted).Where(entry => entry.OwnedBlock).Select(entry => entry.Name)
            .ToArray();
        // One block gives "Its own draft block was deleted with it: 'Hero'."; two or more use the
        // plural.
        if (owned.Length != 0)
            yield return (owned.Length == 1 ? "Its own draft block was" : "Its own draft blocks were") +
                $" deleted with it: {Names(owned)}.";
        foreach (var kept in deletion.KeptBlocks)
            yield return kept;
    }

    /// <summary>
    /// Groups deleted entries into trees by their topmost ancestor that is also in the deleted set,
    /// following each backup's recorded parent.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<ContentfulDeletedEntry>> DeletedTrees(
        IReadOnlyList<ContentfulDeletedEntry> deleted)
    {
        // ToDictionary throws on a duplicate key, so the deleted entries are expected to have
        // distinct ids.
        var byId = deleted.ToDictionary(entry => entry.ItemId);
        // Each entry's position in the input, used to order the trees by where their root first
        // appears.
        var position = deleted.Select((entry, index) => (entry.ItemId, index)).ToDictionary(
            pair => pair.ItemId,
            pair => pair.index);
        return [.. deleted
            .GroupBy(entry =>
            {
                var root = entry;
                // The walk takes at most as many steps as there are entries, so it ends even if
                // the parent links form a loop. It also stops at an entry without a backup or
                // whose parent was not deleted.
                for (var steps = 0; steps < deleted.Count; steps++)
                    if (root.Backup?.ParentId is not { } parent || !byId.TryGetValue(parent, out var up))
                        break;
                    else root = up;
                // For example, C whose parent is B, and B whose parent is A, with A's parent not
                // deleted: C walks up to A, so A, B and C form one tree keyed by A.
                return root.ItemId;
            })
            .OrderBy(tree => position[tree.Key])
            .Select(tree => (IReadOnlyList<ContentfulDeletedEntry>)[.. tree])];
    }

    /// <summary>
    /// Builds a restorable receipt for one tree. Its backups are read with the null-forgiving
    /// operator, and the only caller checked first that every deleted entry has one.
    /// </summary>
    private static MutationReceipt DeletedTreeReceipt(
        ContentRef target,
        IReadOnlyList<ContentfulDeletedEntry> tree)
    {
        // The tree arrives in restore order, so the first backup, and tree[0], are its root.
        var fence = ContentfulStructuralPayload.ForDeletions([.. tree.Select(entry => entry.Backup!)]);
        return new MutationReceipt(
            ContentOperation.Delete,
            RefOf(target, tree[0].ItemId),
            new UndoAvailability.Available(fence),
            replayPayload: fence);
    }

    /// <summary>
    /// Sorts by depth, then by the provider's order, and keeps equal keys in their input order.
    /// (1,2), (0,0), (1,1) becomes (0,0), (1,1), (1,2).
    /// </summary>
    private static IReadOnlyList<ContentfulDeletedEntry> RestoreOrder(
        IEnumerable<ContentfulDeletedEntry> deleted) =>
        [.. deleted.OrderBy(entry => entry.Depth).ThenBy(entry => entry.Order)];

    /// <summary>
    /// Same quoting and joining as CopyNames; A and B give 'A', 'B'.
    /// </summary>
    private static string Names(IEnumerable<string> names) =>
        string.Join(", ", names.Select(name => $"'{name}'"));

    /// <summary>
    /// The root reference itself is returned for its own id; any other id gets the root's store,
    /// locale and version.
    /// </summary>
    private static ContentRef RefOf(ContentRef root, Guid itemId) =>
        itemId == root.ItemId ? root : new ContentRef(root.StoreId, itemId, root.Locale, root.Version);

    /// <summary>
    /// Puts the entry, and every entry recorded with it in the deletion's receipt, back from
    /// the captured drafts, in the receipt's order; a set of several is published again once
    /// all of it is back. Restore halts at the first refusal and says what stands.
    /// </summary>
    /// <inheritdoc />
    public async Task<MutationOutcome> RestoreAsync(
        ContentRestore request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws; every other invalid request is answered with a rejection before
        // anything is written.
        ArgumentNullException.ThrowIfNull(request);

        // Restore accepts only targets in this store.
        if (!string.Equals(request.Target.StoreId, _storeId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This receipt was not issued by this backend.");

        // Expired and unavailable undo states are both rejected as Validation; an unavailable one
        // passes its own reason through.
        if (request.Deletion.Undo is UndoAvailability.Expired)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "The undo window for this deletion has passed.");

        if (request.Deletion.Undo is UndoAvailability.Unavailable unavailable)
            return Rejected(MutationOutcome.RejectionKind.Validation, unavailable.Reason);

        // The captured before-state, root first. Only deletions of this backend in this store restore.
        if (!ContentfulStructuralPayload.TryReadDeletions(
                request.Deletion.ReplayPayload,
                out var backups) ||
            backups[0].Item.ItemId != request.Target.ItemId)
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                "This receipt carries no captured entry this backend can put back.");

        // With more than one entry, each is put back as a draft first and finished at the end.
        var deferFinish = backups.Count > 1;
        // Each restored entry keeps its reference, backup and latest receipt. Refused is set when
        // the entry came back only as a draft because its publish or archive was refused.
        var restored = new List<(
            ContentRef Ref,
            ContentRootBackup Backup,
            ContentConditionalWriteReceipt Receipt,
            ContentfulRestoreFinishRefusedException? Refused)>();
        // Each pending finish holds the index its entry has in the restored list, so the later
        // pass can update that entry's receipt.
        var pending = new List<(int At, ContentfulPendingRestoreFinish Finish)>();
        // Entries are put back in the payload's order, target first; the first failure ends the
        // loop.
        foreach (var backup in backups)
        {
            // RefOf gives the target its own reference; every other entry gets the target's store,
            // locale and version.
            var target = RefOf(request.Target, backup.Item.ItemId);
            // RestoreOneAsync answers with a receipt, possibly a finish refusal, possibly a stop
            // outcome, and possibly a pending finish.
            var (put, refusal, stopped, finish) = await RestoreOneAsync(
                    target, backup, deferFinish, cancellationToken)
                .ConfigureAwait(false);
            // A null receipt means this entry did not come back, so the loop stops here.
            if (put is null)
            {
                // When the first entry already fails, its own outcome is returned unchanged.
                if (restored.Count == 0)
                    return stopped!;

                // Finds the failed backup by reference and takes the ones after it. With A, B, C
                // and D, and B failing after A came back, C and D remain.
                var remainingNames = backups.SkipWhile(candidate => !ReferenceEquals(candidate, backup))
                    .Skip(1)
                    .Select(candidate => candidate.Header.Name)
                    .ToArray();
                var remaining = new List<MutationStep>
                {
                    new($"'{backup.Header.Name}' was not restored: {OutcomeText(stopped!)}"),
                };
                // The names of the entries after the failed one get a Not restored step.
                if (remainingNames.Length > 0)
                    remaining.Add(new MutationStep($"Not restored: {Names(remainingNames)}."));
                // Entries already put back whose deferred finish never ran are listed as drafts.
                if (pending.Count > 0)
                    remaining.Add(new MutationStep(
                        "Restored as drafts and not published or archived again: " +
                        $"{Names(pending.Select(at => restored[at.At].Backup.Header.Name))}."));
                // Every entry already put back gets a done step with its receipt.
                return new MutationOutcome.Partial(
                    restored.Select(RestoredStep),
                    remaining,
                    stoppedBy: null);
            }

            // The finish is recorded with the index the entry is about to take in the restored
            // list.
            if (finish is not null)
                pending.Add((restored.Count, finish));
            restored.Add((target, backup, put, refusal));
            // A Saved notice and a Created feed report follow each entry that comes back, before
            // any finishing.
            _changes?.Notify(new ChangeNotice(
                target,
                ContentChangeKind.Saved,
                _backendId));
            // The backup's image is the fallback; ReportCreated prefers the snapshot's image after
            // the write.
            ReportCreated(target.ItemId, target.Locale, BackupImage(backup));
        }

        // The deferred finishes run last, deepest first.
        for (var step = pending.Count - 1; step >= 0; step--)
        {
            // The pending list is walked from its end to its start. With pending A, B and C, C is
            // finished first.
            var (index, finish) = pending[step];
            var entry = restored[index];
            // FinishOneAsync answers like RestoreOneAsync, but without a further pending finish.
            var (receipt, refused, stopped) = await FinishOneAsync(entry.Ref, finish, cancellationToken)
                .ConfigureAwait(false);
            // A failed finish stops the pass; later items are finished already, earlier ones are
            // not.
            if (receipt is null)
            {
                // The pending items before this step have not run yet. With pending A, B and C, if
                // B fails after C, A is still a draft.
                var preceding = pending.Take(step)
                    .Select(left => restored[left.At].Backup.Header.Name)
                    .ToArray();
                // The failed entry is described as restored but not finished, with the reason from
                // its outcome.
                var remaining = new List<MutationStep>
                {
                    new($"'{entry.Backup.Header.Name}' was restored but not finished: " +
                        OutcomeText(stopped!)),
                };
                if (preceding.Length > 0)
                    remaining.Add(new MutationStep(
                        $"Restored as drafts and not published or archived again: {Names(preceding)}."));
                // Every restored entry gets a done step, as in the first loop's partial answer.
                return new MutationOutcome.Partial(
                    restored.Select(RestoredStep),
                    remaining,
                    stoppedBy: null);
            }

            // The finish's receipt replaces the draft's, together with any refusal.
            restored[index] = (entry.Ref, entry.Backup, receipt, refused);
            // A second Saved notice marks the finished state.
            _changes?.Notify(new ChangeNotice(entry.Ref, ContentChangeKind.Saved, _backendId));
        }

        // Entries whose publish or archive was refused make the outcome Partial even though each
        // one came back.
        var annotated = restored.Where(entry => entry.Refused is not null).ToArray();
        if (annotated.Length > 0)
        {
            // A lone refused entry is described as "The entry"; a set names each refused entry.
            if (restored.Count == 1)
                return new MutationOutcome.Partial(
                    [RestoredStep(restored[0], "The entry was restored as a draft.")],
                    [new(NotFinished("The entry", restored[0].Refused!))]);
            return new MutationOutcome.Partial(
                restored.Select(RestoredStep),
                annotated.Select(entry => new MutationStep(
                    NotFinished($"'{entry.Backup.Header.Name}'", entry.Refused!))));
        }

        // Warnings from the final receipts: the target's warning is shown alone, the others are
        // prefixed with their names.
        var warnings = restored.Where(entry => entry.Receipt.Warning is not null)
            .Select(entry => entry.Ref.ItemId == request.Target.ItemId
                ? entry.Receipt.Warning!
                : $"'{entry.Backup.Header.Name}': {entry.Receipt.Warning}")
            .ToArray();
        // The first restored entry is the target, because the payload check required the first
        // backup to name it.
        var root = restored[0].Receipt;
        // When the root's receipt has a revision, undo is fenced on it and carries a ForRestore
        // payload. Without one, undo is unavailable and no payload is written.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.Restore,
            request.Target,
            root.Revision is null
                ? new UndoAvailability.Unavailable(
                    "The restore published no revision, so there is nothing to fence a deletion with.")
                : new UndoAvailability.Available(root.Revision),
            root.Revision is null ? null : RevisionToken.From(root.Revision),
            root.Revision is null ? null : ContentfulStructuralPayload.ForRestore(request.Target.ItemId),
            warnings: warnings.Length == 0 ? null : warnings));
    }

    /// <summary>
    /// Chooses the text: an entry with a refusal "was restored as a draft", any other one "was
    /// restored". The quote opened before the name is closed inside either suffix.
    /// </summary>
    private static MutationStep RestoredStep(
        (ContentRef Ref, ContentRootBackup Backup, ContentConditionalWriteReceipt Receipt, ContentfulRestoreFinishRefusedException? Refused) entry) =>
        RestoredStep(
            entry,
            $"'{entry.Backup.Header.Name}" + (entry.Refused is not null ? "' was restored as a draft." : "' was restored."));

    /// <summary>
    /// Each step's receipt cannot be replayed; it carries the entry's revision and warning when
    /// they exist.
    /// </summary>
    private static MutationStep RestoredStep(
        (ContentRef Ref, ContentRootBackup Backup, ContentConditionalWriteReceipt Receipt, ContentfulRestoreFinishRefusedException? Refused) entry,
        string description) =>
        new(description, new MutationReceipt(
            ContentOperation.Restore,
            entry.Ref,
            new UndoAvailability.Unavailable("A restored entry is removed by deleting it, not by replaying the restore."),
            entry.Receipt.Revision is null ? null : RevisionToken.From(entry.Receipt.Revision),
            warnings: entry.Receipt.Warning is null ? null : new[] { entry.Receipt.Warning }));

    /// <summary>
    /// Stage is compared with "archive" exactly; any other stage is reported as a publish that did
    /// not happen again.
    /// </summary>
    private static string NotFinished(string who, ContentfulRestoreFinishRefusedException refused) =>
        refused.Stage == "archive"
            ? $"{who} was not archived again: {refused.Receipt.Warning}"
            : $"{who} was not published again: {refused.Receipt.Warning}";

    /// <summary>
    /// Turns a stopped outcome into a clause for the step that names the failed entry. A Partial
    /// joins its remaining steps with spaces.
    /// </summary>
    private static string OutcomeText(MutationOutcome outcome) => outcome switch
    {
        MutationOutcome.Rejected rejected => rejected.Message,
        MutationOutcome.Conflict => "an entry with its identity exists again; review it.",
        MutationOutcome.Uncertain => "the space did not confirm the restore; review it before acting on it.",
        MutationOutcome.Partial partial => string.Join(" ", partial.Remaining.Select(step => step.Description)),
        _ => "the restore did not complete.",
    };

    /// <summary>
    /// Puts one entry back from its capture; with <paramref name="deferFinish"/> its publish or
    /// archive is left pending for the end of the set.
    /// </summary>
    private async Task<(ContentConditionalWriteReceipt? Receipt, ContentfulRestoreFinishRefusedException? Refused, MutationOutcome? Stopped, ContentfulPendingRestoreFinish? Finish)> RestoreOneAsync(
        ContentRef target,
        ContentRootBackup backup,
        bool deferFinish,
        CancellationToken cancellationToken)
    {
        // The catch clauses run from the most specific to the most general, so a refused finish
        // and an incomplete restore are both handled before the general mapping.
        try
        {
            // With several entries the finish is deferred: the provider answers with the draft's
            // receipt and the finish to run later.
            if (deferFinish)
            {
                var (receipt, finish) = await _mount.WriteAsync(
                    provider => provider.RestoreDeferringFinishAsync(
                        _actor(),
                        new ContentRootRestoreRequest(Exact(target), backup),
                        cancellationToken)).ConfigureAwait(false);
                return (receipt, null, null, finish);
            }

            // A lone entry is restored and finished in a single provider call.
            var put = await _mount.WriteAsync(
                provider => provider.RestoreAsync(
                    _actor(),
                    new ContentRootRestoreRequest(Exact(target), backup),
                    cancellationToken)).ConfigureAwait(false);
            return (put, null, null, null);
        }
        catch (ContentfulRestoreFinishRefusedException refused)
        {
            // A refused finish still put the entry back; its receipt is kept with the refusal, so
            // the caller counts the entry as restored.
            return (refused.Receipt, refused, null, null);
        }
        catch (ContentRestoreIncompleteException incomplete)
        {
            // An incomplete restore is a stop: Uncertain or Partial, depending on whether its
            // outcome is known.
            return (null, null, Incomplete(target, incomplete), null);
        }
        catch (Exception thrown)
        {
            // Any other exception goes through FromException, which rethrows types it does not
            // know.
            return (null, null, FromException(ContentOperation.Restore, target, thrown), null);
        }
    }

    /// <summary>
    /// Finishes one restored entry's pending publish or archive; a refusal is returned as such.
    /// </summary>
    private async Task<(ContentConditionalWriteReceipt? Receipt, ContentfulRestoreFinishRefusedException? Refused, MutationOutcome? Stopped)> FinishOneAsync(
        ContentRef target,
        ContentfulPendingRestoreFinish finish,
        CancellationToken cancellationToken)
    {
        // The same three catch clauses apply to the finish as to the restore itself.
        try
        {
            // The provider runs the pending publish or archive it returned earlier.
            var receipt = await _mount.WriteAsync(
                provider => provider.FinishRestoreAsync(_actor(), finish, cancellationToken)).ConfigureAwait(false);
            return (receipt, null, null);
        }
        catch (ContentfulRestoreFinishRefusedException refused)
        {
            // A refused finish keeps its receipt and refusal, so the entry counts as a draft
            // rather than a failure.
            return (refused.Receipt, refused, null);
        }
        catch (ContentRestoreIncompleteException incomplete)
        {
            // An incomplete finish becomes the stop for this entry.
            return (null, null, Incomplete(target, incomplete));
        }
        catch (Exception thrown)
        {
            // Any other exception becomes the stop through FromException, or propagates when that
            // method does not know its type.
            return (null, null, FromException(ContentOperation.Restore, target, thrown));
        }
    }

    /// <summary>
    /// Chooses between Uncertain and Partial for a restore that did not complete, by whether the
    /// provider knows if its last write committed.
    /// </summary>
    private static MutationOutcome Incomplete(ContentRef target, ContentRestoreIncompleteException incomplete)
    {
        // An unknown outcome gives the probe contentful:restore:<target>:<stage>, using the
        // reference's string form.
        if (incomplete.OutcomeUnknown)
            // A write whose outcome is unknown may have committed: uncertain, with a probe.
            return new MutationOutcome.Uncertain(
                new MutationReceipt(
                    ContentOperation.Restore,
                    target,
                    new UndoAvailability.Unavailable(
                        "There is no undo until the restore is confirmed."),
                    null,
                    null,
                    false),
                MutationProbeHandle.From(
                    $"contentful:restore:{target}:{incomplete.Stage}"));
        // A known stop records the stage reached and, when it is not blank, the last acknowledged
        // revision as the step's token.
        return new MutationOutcome.Partial(
            new MutationStep[]
            {
                new(
                    $"The restore reached the {incomplete.Stage} step.",
                    new MutationReceipt(
                        ContentOperation.Restore,
                        target,
                        new UndoAvailability.Unavailable("A half-completed restore is reviewed, not replayed."),
                        string.IsNullOrWhiteSpace(incomplete.LastAcknowledgedRevision)
                            ? null
                            : RevisionToken.From(incomplete.LastAcknowledgedRevision))),
            },
            new[] { new MutationStep("The restore did not complete; review the entry before acting on it.") });
    }

    /// <summary>
    /// Turns a committed conditional write into Succeeded: undo is offered only when the write
    /// returned a revision.
    /// </summary>
    internal static MutationOutcome FromReceipt(
        ContentOperation operation,
        ContentRef touched,
        ContentConditionalWriteReceipt receipt,
        string replayPayload)
    {
        // The receipt's single warning, if any, becomes a one-element array.
        var warnings = receipt.Warning is null ? null : new[] { receipt.Warning };
        // Without a revision, the provider's reason or a default explains why there is no undo,
        // and the replay payload is dropped.
        if (receipt.Revision is null)
            return new MutationOutcome.Succeeded(new MutationReceipt(
                operation,
                touched,
                new UndoAvailability.Unavailable(
                    receipt.RevisionUnavailableReason ?? "The write committed without a reusable revision."),
                warnings: warnings));

        // With a revision, it serves as both the undo token and the new revision token.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            operation,
            touched,
            new UndoAvailability.Available(receipt.Revision),
            RevisionToken.From(receipt.Revision),
            replayPayload,
            warnings: warnings));
    }

    /// <summary>
    /// Maps content exceptions to outcomes. The cases are tried in order, so the types listed
    /// before ContentWriteException are matched before it.
    /// </summary>
    internal static MutationOutcome FromException(
        ContentOperation operation,
        ContentRef? touched,
        Exception error)
    {
        switch (error)
        {
            // A revision conflict becomes Conflict, with the current revision when the exception
            // carries one.
            case ContentRevisionConflictException conflict:
                return new MutationOutcome.Conflict(
                    conflict.CurrentRevision is null
                        ? null
                        : RevisionToken.From(conflict.CurrentRevision),
                    conflict.Kind);
            // A missing required revision is an Applicability rejection.
            case ContentRevisionRequiredException required:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Applicability,
                    required.Message);
            // A read-only store is an Authorization rejection.
            case ContentReadOnlyException immutable:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Authorization,
                    immutable.Message);
            // An unavailable write path is an Applicability rejection.
            case ContentWriteUnavailableException offline:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Applicability,
                    offline.Message);
            // A missing version is a Validation rejection.
            case ContentVersionMissingException missing:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Validation,
                    missing.Message);
            // ProviderUnsupported is an Applicability rejection; every other refusal reason is a
            // Validation rejection.
            case ContentOperationRefusedException refused:
                return new MutationOutcome.Rejected(
                    refused.Reason == ContentOperationRefusalReason.ProviderUnsupported
                        ? MutationOutcome.RejectionKind.Applicability
                        : MutationOutcome.RejectionKind.Validation,
                    refused.Message);
            // A cancelled or timed-out write may or may not have committed.
            case OperationCanceledException canceled:
                // A cancelled write becomes Uncertain with a probe handle rather than a failure.
                return Unacknowledged(operation, touched, canceled.Message);
            // A timed-out write is treated the same way as a cancelled one.
            case TimeoutException timedOut:
                return Unacknowledged(operation, touched, timedOut.Message);
            // Any other content write failure is an Applicability rejection carrying its message.
            case ContentWriteException refused:
                return new MutationOutcome.Rejected(
                    MutationOutcome.RejectionKind.Applicability,
                    refused.Message);
            // Exception types not listed here propagate to the caller.
            default:
                throw error;
        }
    }

    /// <summary>
    /// The probe joins the operation's enum name, the reference, and the message or
    /// "unacknowledged". A cancelled Move gives contentful:Move:&lt;ref&gt;:&lt;message&gt;, and a
    /// null reference leaves an empty segment.
    /// </summary>
    private static MutationOutcome Unacknowledged(
        ContentOperation operation,
        ContentRef? touched,
        string message) =>
        new MutationOutcome.Uncertain(
            new MutationReceipt(
                operation,
                touched,
                new UndoAvailability.Unavailable("There is no undo until the write is confirmed."),
                null,
                null,
                false),
            MutationProbeHandle.From(
                $"contentful:{operation}:{touched}:" +
                (string.IsNullOrEmpty(message) ? "unacknowledged" : message)));

    /// <summary>
    /// The edit coordinate of a reference: its address and locale, at version 0.
    /// </summary>
    internal static ContentEditCoordinate Exact(ContentRef reference) =>
        new(reference.ToAddress(), reference.Locale, 0);

    /// <summary>
    /// Both ids must be non-blank; a null, empty or whitespace id throws with the parameter's name.
    /// </summary>
    private static string Named(string value, string argument)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        throw new ArgumentException("An adapter belongs to one named store.", argument);
    }

    /// <summary>
    /// The answer for an operation this backend does not offer: a rejection naming why.
    /// </summary>
    private static Task<MutationOutcome> Absent(object request, string reason)
    {
        // The method is not async, so a null request throws at once rather than inside a faulted
        // task.
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        // The answer is a completed task holding an Applicability rejection with the given reason.
        return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
            MutationOutcome.RejectionKind.Applicability,
            reason));
    }

    /// <summary>
    /// Wraps a kind and message so each rejection site stays one expression.
    /// </summary>
    private static MutationOutcome Rejected(
        MutationOutcome.RejectionKind kind,
        string message) =>
        new MutationOutcome.Rejected(kind, message);

    /// <summary>
    /// The checks shared by every entry mutation: ownership of the store, an exact
    /// coordinate, and the subject's right to edit — in that order; any refusal answers true.
    /// </summary>
    private bool Refuses(ContentRef reference, out MutationOutcome? refusal)
    {
        // The out value is null whenever the method answers false.
        refusal = null;

        // The store is checked first, so a foreign reference is refused as Applicability before
        // its rights are looked up.
        if (!string.Equals(reference.StoreId, _storeId, StringComparison.Ordinal))
        {
            refusal = Rejected(
                MutationOutcome.RejectionKind.Applicability,
                $"This backend owns {_storeId} and was handed {reference.StoreId}.");
            return true;
        }

        // A moving selector is refused before the policy is consulted.
        if (reference.IsMoving)
        {
            refusal = Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A structural mutation names an exact coordinate; a moving selector is a lookup request.");
            return true;
        }

        // The edit right is checked last, with null as its second argument.
        if (!_access.MayEdit(reference, null))
        {
            refusal = Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "This subject may not change content here.");
            return true;
        }

        // False means every check passed and the caller may write.
        return false;
    }

    /// <summary>
    /// Tells the observer of a succeeded outcome; any other outcome tells no one.
    /// </summary>
    private MutationOutcome Notified(MutationOutcome outcome, ContentRef reference)
    {
        // Only a Succeeded outcome sends a Saved notice; Partial, Uncertain, Conflict and Rejected
        // outcomes send none.
        if (outcome is MutationOutcome.Succeeded)
            _changes?.Notify(new ChangeNotice(reference, ContentChangeKind.Saved, _backendId));
        return outcome;
    }

    /// <summary>
    /// The entry's current image from the space snapshot, or <see langword="null"/> when the
    /// snapshot does not hold it.
    /// </summary>
    private ChangeImage? HeldImageOf(Guid itemId)
    {
        // Any exception from the read, or a missing snapshot or node, yields null, so reporting
        // never fails a mutation.
        try
        {
            return _mount.Read(provider =>
            {
                // The snapshot is read once inside the accessor's read.
                var snapshot = provider.Snapshot;
                if (snapshot is null)
                    return null;
                ExternalContentDescriptor node;
                try
                {
                    // DescribeNode throws KeyNotFoundException for an id the snapshot does not
                    // hold; that is answered as null.
                    node = snapshot.DescribeNode(itemId);
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    return null;
                }

                // An empty template id means the node has no type.
                var type = node.TemplateId == Guid.Empty ? null : snapshot.GetContentTypeForTemplate(node.TemplateId);
                // The type key is kept only when the type's sys.id derives back to the node's
                // template id.
                var typeKey = type is not null && ContentfulIds.Template(type.Sys.Id) == node.TemplateId
                    ? type.Sys.Id
                    : null;
                // This flag is true when the type resolved and IsPageType answered false. When it
                // is set, the image drops the node's path and parent.
                var isPage = type is not null && !snapshot.IsPageType(type);
                // The image's last argument is true only when the type resolved and the flag above
                // is false.
                return new ChangeImage(
                    node.Name,
                    isPage ? null : node.Path,
                    isPage ? Guid.Empty : node.ParentId,
                    typeKey,
                    type is not null && !isPage);
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Answers the type key and the snapshot's IsPageType answer for a template. Anything it cannot
    /// resolve gives null with true.
    /// </summary>
    private (string? Type, bool OnTheSpot) TypeOf(Guid templateId)
    {
        // An empty template id never reaches the snapshot.
        if (templateId == Guid.Empty)
            return (null, true);
        try
        {
            // The explicit tuple type argument lets the lambda's branches agree on one result
            // type.
            return _mount.Read<(string?, bool)>(provider =>
            {
                var type = provider.Snapshot?.GetContentTypeForTemplate(templateId);
                // A missing snapshot or type, or a type whose sys.id does not derive back to this
                // template, answers null with true.
                if (type is null || ContentfulIds.Template(type.Sys.Id) != templateId)
                    return (null, true);
                // The second element is the snapshot's IsPageType answer for the resolved type.
                return (type.Sys.Id,
                    provider.Snapshot!.IsPageType(type));
            });
        }
        catch (Exception)
        {
            // Any exception from the read gives the same answer as an unresolved type.
            return (null, true);
        }
    }

    /// <summary>
    /// The image of a captured entry. Its parent is kept only when TypeOf's second element is true,
    /// and the page flag also requires a resolved type.
    /// </summary>
    private ChangeImage BackupImage(ContentRootBackup backup)
    {
        var (type, onTheSpot) = TypeOf(backup.Header.TemplateId);
        return new ChangeImage(
            backup.Header.Name,
            place: null, parent: onTheSpot ? backup.ParentId ?? Guid.Empty : Guid.Empty,
            typeKey: type,
            isPage: type is not null && onTheSpot);
    }

    /// <summary>
    /// Whether the content type with this key is a page type; an unresolved type or key is not.
    /// </summary>
    private bool IsPageTypeKey(string? typeKey)
    {
        // A null, empty or whitespace key is not looked up.
        if (string.IsNullOrWhiteSpace(typeKey))
            return false;
        try
        {
            // Any exception from the read answers false.
            return _mount.Read(provider =>
            {
                var snapshot = provider.Snapshot;
                if (snapshot is not null)
                {
                    // A linear search of the snapshot's content types by exact, ordinal sys.id.
                    var type = snapshot.ContentTypes.FirstOrDefault(type =>
                        string.Equals(type.Sys.Id, typeKey, StringComparison.Ordinal));
                    if (type is not null)
                        return snapshot.IsPageType(type);
                }
                // A missing snapshot or an unknown key answers false.
                return false;
            });
        }
        catch (Exception)
        {
            // An exception during the read counts as not a page type.
            return false;
        }
    }

    /// <summary>
    /// Reports a notice through the change feed.
    /// </summary>
    private void ReportOwn(ChangeNotice notice)
    {
        // Passes the possibly null observer and the notice to the shared change feed.
        Ixrovik.Integrations.Kit.ContentChangeFeed.Report(_changes, notice);
    }

    /// <summary>
    /// Builds a feed notice for an item in this store, stamped with this backend's id.
    /// </summary>
    private ChangeNotice OwnNotice(
        Guid itemId,
        string? locale,
        ContentChangeKind kind,
        ChangeObservation observation) =>
        new(
            new ContentItemAddress(_storeId, itemId),
            string.IsNullOrWhiteSpace(locale) ? null : locale,
            null,
            kind,
            observation,
            _backendId);

    // Each report is seeded with the best image the mutation can name.

    private void ReportCreated(Guid itemId, string? locale, ChangeImage fallback)
    {
        // The snapshot is read after the write, so a held image shows the entry as created; the
        // fallback is used only when the snapshot does not hold it.
        var held = HeldImageOf(itemId);
        ReportOwn(OwnNotice(itemId, locale, ContentChangeKind.Created, new ChangeObservation(
            origin: ChangeOrigin.Remote,
            before: null,
            after: held ?? fallback)));
    }

    private void ReportMoved(ContentRef moved, string? name, Guid oldParent, Guid newParent)
    {
        // A held image already under the new parent is used as it stands; otherwise the
        // image is rebuilt under the new parent.
        var held = HeldImageOf(moved.ItemId);
        // A held image already under the new parent is used unchanged. Otherwise the image is
        // rebuilt with the held or given name, no place, and the new parent.
        var after = held is not null && held.Parent == newParent
            ? held
            : new ChangeImage(
                held?.Name ?? name,
                null,
                newParent,
                held?.TypeKey,
                held?.IsPage is true);
        // The before image copies the after image's name, type and page flag, with the old parent
        // in place of the new one.
        ReportOwn(OwnNotice(
            moved.ItemId,
            moved.Locale,
            ContentChangeKind.Moved,
            new ChangeObservation(
                origin: ChangeOrigin.Remote,
                before: new ChangeImage(after.Name, place: null, parent: oldParent, typeKey: after.TypeKey, isPage: after.IsPage),
                after: after,
                oldParent: oldParent)));
    }

    private void ReportRenamed(ContentRef renamed, string oldName, string newName)
    {
        // The snapshot is read after the write; when it holds nothing, the images carry no place,
        // an empty parent and no type.
        var held = HeldImageOf(renamed.ItemId);
        // The after image carries the new name with the held place, parent and type.
        var after = new ChangeImage(
            newName,
            held?.Place,
            held?.Parent ?? Guid.Empty,
            held?.TypeKey,
            held?.IsPage is true);
        // The before image differs from the after image only in its name, and the notice also
        // carries the old name.
        ReportOwn(OwnNotice(
            renamed.ItemId,
            renamed.Locale,
            ContentChangeKind.Renamed,
            new ChangeObservation(
                origin: ChangeOrigin.Remote,
                before: new ChangeImage(
                    oldName,
                    held?.Place,
                    after.Parent,
                    after.TypeKey,
                    after.IsPage),
                after: after,
                renamed: true,
                oldName: oldName)));
    }

    /// <summary>
    /// The subtree lists every id that left with the root, root first at every call site in this
    /// class.
    /// </summary>
    private void ReportDeleted(Guid root, string? locale, ChangeImage? before, IReadOnlyList<Guid> subtree)
    {
        ReportOwn(OwnNotice(
            root,
            locale,
            ContentChangeKind.Deleted,
            new ChangeObservation(
                origin: ChangeOrigin.Remote,
                before: before,
                after: null,
                subtree: subtree)));
    }

    /// <summary>
    /// The fence a content type with no thumbnail written presents.
    /// </summary>
    internal static RevisionToken NoThumbnailRevision { get; } = RevisionToken.From("0");

    /// <summary>
    /// Sets a content type's thumbnail, fenced on the expected revision; a stale fence is a
    /// <see cref="MutationOutcome.Conflict"/>.
    /// </summary>
    public async Task<MutationOutcome> SetThumbnailAsync(
        ContentThumbnailChange request,
        CancellationToken cancellationToken = default)
    {
        // A null request throws; each check below returns a rejection before any write.
        ArgumentNullException.ThrowIfNull(request);

        // The store check runs before the capability check, so a foreign type is refused even when
        // thumbnails are off.
        if (!string.Equals(request.Target.StoreId, _storeId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Applicability,
                $"This backend owns {_storeId} and was handed {request.Target.StoreId}.");
        // Without type thumbnails nothing else is checked.
        if (!_keepsTypeThumbnails)
            return Rejected(MutationOutcome.RejectionKind.Applicability, ThumbnailsUnsupportedReason);

        // In this method the edit right is checked before the moving check, unlike in Refuses.
        var target = request.Target;
        if (!_access.MayEdit(target, null))
            return Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "This subject may not change this content type.");
        // A moving selector is refused after the edit right.
        if (target.IsMoving)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A thumbnail change names the exact content type.");

        // The target's item id is looked up both as a template, to find a content type, and as a
        // node, to tell an entry or asset apart from an unknown id.
        var found = _mount.Read(provider =>
        {
            var snapshot = provider.Snapshot;
            var node = snapshot?.GetNode(target.ItemId);
            return (TypeKey: snapshot?.GetContentTypeForTemplate(target.ItemId)?.Sys.Id,
                Entry: node?.EntrySysId is not null,
                Asset: node?.AssetSysId is not null);
        });
        // With no type: an id that names an entry or asset is a Validation rejection, and any
        // other id is an Applicability rejection.
        if (found.TypeKey is null)
            return Rejected(
                found.Entry || found.Asset
                    ? MutationOutcome.RejectionKind.Validation
                    : MutationOutcome.RejectionKind.Applicability,
                found.Entry || found.Asset
                    ? "This thumbnail belongs to an entry, and Contentful draws an entry's thumbnail from the entry itself."
                    : "This backend holds no content type here.");

        // A token equal to NoThumbnailRevision becomes -1. Any other token must parse as digits
        // only: NumberStyles.None allows no sign and no whitespace. So "7" gives 7, while "-3" and
        // " 7" give null.
        var expected = request.ExpectedRevision.Equals(NoThumbnailRevision)
                ? (long?)-1L
                : long.TryParse(request.ExpectedRevision.Value,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var version)
                    ? version
                    : (long?)null;
        // A token that does not parse is rejected as a fence this store did not issue.
        if (expected is null)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "This token is not a thumbnail fence this store issued.");

        // The medium is optional; when it is null, its checks are skipped and null ids are passed
        // to the write.
        var medium = request.Medium;
        // A medium must belong to this store, name an exact coordinate, and be readable by the
        // subject.
        if (medium is not null &&
            !string.Equals(medium.StoreId, _storeId, StringComparison.Ordinal))
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A thumbnail is a resource this backend was handed, not one it holds.");
        if (medium is not null && medium.IsMoving)
            return Rejected(
                MutationOutcome.RejectionKind.Validation,
                "A thumbnail names the exact medium.");
        if (medium is not null && !_access.MayRead(medium, null))
            return Rejected(
                MutationOutcome.RejectionKind.Authorization,
                "This subject may not read the medium it would thumbnail the type with.");

        // Declared outside the try; the thumbnail write's result is assigned inside it.
        ContentfulTypeThumbnailWrite written;
        try
        {
            // The write receives the type key, the parsed fence, the medium's item and native ids,
            // and the alternate text.
            written = await _mount.WriteAsync<ContentfulTypeThumbnailWrite>(
                provider => provider.SetTypeThumbnailAsync(
                    _actor(),
                    found.TypeKey,
                    expected.Value,
                    medium?.ItemId,
                    medium?.NativeId,
                    request.AlternateText,
                    cancellationToken)).ConfigureAwait(false);
        }
        catch (Exception thrown)
        {
            // Failures are reported against the content type as a SetThumbnail.
            return FromException(ContentOperation.SetThumbnail, target, thrown);
        }

        // A stale fence is a Conflict whose token is built from NoThumbnailRevision's value.
        if (written.Stale)
            return new MutationOutcome.Conflict(RevisionToken.From(NoThumbnailRevision.Value), default);
        // Undo is offered, with NoThumbnailRevision's value as its token, only when no earlier
        // thumbnail was replaced; otherwise ThumbnailUndoReason explains why there is none.
        return new MutationOutcome.Succeeded(new MutationReceipt(
            ContentOperation.SetThumbnail,
            target,
            written.OriginalTypeThumbnailReference is null
                ? new UndoAvailability.Available(NoThumbnailRevision.Value)
                : new UndoAvailability.Unavailable(ThumbnailUndoReason)));
    }
}
