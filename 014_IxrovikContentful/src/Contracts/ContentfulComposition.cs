using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Layout;

using RejectionKind = Ixrovik.Content.Contracts.MutationOutcome.RejectionKind;

namespace Ixrovik.Contentful.Contracts;

/// <summary>
/// The composition of a composed page and the block entries its slots hold. It loads the slots and
/// adds, duplicates, pastes, moves, removes and restores placed blocks, and creates a new block entry
/// in place. Compound content is never prepared apart from that create: a single call makes the entry
/// and places it, so a prepare request is refused.
/// </summary>
internal sealed class ContentfulComposition : IContentComposition, IComponentDuplicationExtension, IContentExtension
{
    private readonly string _storeId;
    private readonly string _backendId;
    private readonly Func<ContentRef, ContentfulComposedPage> _pages;
    private readonly IContentAccess _access;
    private readonly IContentChanges? _changes;

    internal ContentfulComposition(
        string storeId,
        string backendId,
        Func<ContentRef, ContentfulComposedPage> pages,
        IContentAccess access,
        IContentChanges? changes = null)
    {
        _storeId = Named(storeId, nameof(storeId));
        _backendId = Named(backendId, nameof(backendId));
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        _access = access ?? throw new ArgumentNullException(nameof(access));
        _changes = changes;
    }

    /// <summary>The composition operations this mount guarantees.</summary>
    public static IEnumerable<StoreOperationCapability> DeclaredOperations() =>
    [
        new(ContentOperation.CompositionAdd, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionRemove, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionMove, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionRestore, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionCompoundCreate, OperationGuarantee.Atomic),
        new(ContentOperation.CompositionPaste, OperationGuarantee.Atomic),
    ];

    public async Task<CompositionView?> LoadCompositionAsync(ContentRef reference, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(reference);
        RequireOwnStore(reference);

        if (!_access.MayRead(reference))
        {
            return null;
        }

        var page = _pages(reference);
        if (page is null)
        {
            return null;
        }

        // Edit rights and the view are keyed to the unversioned reference, the same coordinate a
        // later mutation writes.
        var exact = Exact(reference);
        var mayEdit = _access.MayEdit(exact);

        return await page.ReadAsync(async slots =>
        {
            var read = await slots.ReadPairedAsync(cancellationToken).ConfigureAwait(false);

            // A read-only reason from the backend takes precedence over the access check's reason.
            var readOnly = read.ReadOnlyReason ?? (mayEdit ? null : "You may read this page's composition but not change it.");
            // Editing also needs a revision to fence the write. A page read without a revision is
            // shown read-only even for an editor.
            var canChange = readOnly is null && read.Revision is not null;

            if (!canChange && readOnly is null)
            {
                readOnly = "This page's composition carries no expectation to change it under.";
            }

            return new CompositionView(
                exact,
                slots.Compose(read.Slots, read.Unavailable, canChange),
                canChange ? RevisionToken.From(read.Revision!) : null,
                canChange ? null : readOnly);
        }).ConfigureAwait(false);
    }

    public Task<MutationOutcome> AddComponentAsync(CompositionAdd request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Mutate(request.Page, request.ExpectedRevision, request.Layer, ContentOperation.CompositionAdd, async slots =>
        {
            // The component key must parse as a non-empty Guid. An empty Guid is refused as if it
            // were not issued here.
            if (!Guid.TryParse(request.ComponentKey, out var pageKey) || pageKey == Guid.Empty)
            {
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest,
                    "That component key was not issued by this mount.");
            }

            var written = await slots.AddPlacedBlockAsync(Coordinate(request.Page), request.ExpectedRevision.Value, pageKey, request.SlotKey, request.Position, request.Name, null, Reused(request.Page, request.Reuse), cancellationToken).ConfigureAwait(false);
            return Placement(request.Page, written);
        });
    }

    public Task<MutationOutcome> DuplicateAsync(ComponentDuplication request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Mutate(request.Page, request.ExpectedRevision, request.Layer, ContentOperation.CompositionPaste, async slots =>
        {
            var written = await slots.DuplicatePlacedBlockAsync(Coordinate(request.Page), request.ExpectedRevision.Value, request.InstanceKey, cancellationToken).ConfigureAwait(false);
            return Placement(request.Page, written);
        });
    }

    public Task<MutationOutcome> PasteComponentsAsync(CompositionPaste request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Every source store is checked before any write. One unreadable foreign page rejects the
        // whole paste, and nothing is written.
        foreach (var source in request.Sources)
        {
            RequireOwnStore(source.Page);

            // Components copied from another page are pasted only if that page may be read.
            if (!source.Page.ItemId.Equals(request.Page.ItemId) && !_access.MayRead(source.Page))
            {
                return Task.FromResult<MutationOutcome>(new MutationOutcome.Rejected(
                    RejectionKind.Authorization, "You may not read the page the components were copied from; nothing was pasted."));
            }
        }

        return Mutate(request.Page, request.ExpectedRevision, request.Layer, ContentOperation.CompositionPaste, async slots =>
        {
            // Only instance keys are passed on, and the paste resolves them in source order.
            var keys = request.Sources.Select(source => source.InstanceKey).ToArray();

            var written = await slots.PastePlacedBlocksAsync(Coordinate(request.Page), request.ExpectedRevision.Value, keys, request.SlotKey, request.Position, cancellationToken).ConfigureAwait(false);
            return Placement(request.Page, written);
        });
    }

    public Task<MutationOutcome> MoveComponentAsync(CompositionMove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Mutate(request.Page, request.ExpectedRevision, request.Layer, ContentOperation.CompositionMove, async slots =>
        {
            var (receipt, preimage) = await slots.MoveAsync(Coordinate(request.Page), request.ExpectedRevision.Value, request.InstanceKey, request.SlotKey, request.Position, cancellationToken).ConfigureAwait(false);
            return new Written(receipt, preimage);
        });
    }

    public Task<MutationOutcome> RemoveComponentsAsync(CompositionRemove request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Mutate(request.Page, request.ExpectedRevision, request.Layer, ContentOperation.CompositionRemove, async slots =>
        {
            var selected = request.InstanceKeys.ToArray();
            // An empty revision map becomes null, so no entry fence is sent. Keys are matched
            // regardless of case, so two keys that differ only in case make ToDictionary throw.
            var fences = request.ContentRevisions.Count == 0
                ? null
                : request.ContentRevisions.ToDictionary(fence => fence.Key, fence => fence.Value.Value, StringComparer.OrdinalIgnoreCase);

            // Removing owned content removes the selected blocks' entries together with their placements.
            if (request.RemoveOwnedContent)
            {
                var all = await slots.RemovePlacedBlocksAsync(Coordinate(request.Page), request.ExpectedRevision.Value, selected, fences, cancellationToken).ConfigureAwait(false);
                return Placement(request.Page, all);
            }

            // A selection that reaches owned blocks removes their placements together with the owned entries.
            if (slots.RemovesOwnedBlocks(selected))
            {
                var owned = await slots.RemovePlacementsWithOwnedAsync(Coordinate(request.Page), request.ExpectedRevision.Value, selected, fences, cancellationToken).ConfigureAwait(false);
                return Placement(request.Page, owned);
            }

            // A plain unlink returns a slot preimage rather than a placement payload, and the
            // restore path handles both kinds.
            var (receipt, preimage) = await slots.UnlinkAsync(Coordinate(request.Page), request.ExpectedRevision.Value, selected, cancellationToken).ConfigureAwait(false);
            return new Written(receipt, preimage);
        });
    }

    public Task<MutationOutcome> RestoreCompositionAsync(CompositionRestore request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only an available undo arms a replay; an expired or unavailable one is refused here
        // without a slot write.
        if (request.Receipt.Undo is UndoAvailability.Expired)
        {
            // Expired and unavailable receipts are refused before any access or store check, and
            // no slot is written.
            return Rejected("The undo window for this composition mutation has passed.");
        }

        if (request.Receipt.Undo is UndoAvailability.Unavailable unavailable)
        {
            return Rejected(unavailable.Reason);
        }

        // The preimage the original mutation issued; restoring it puts the slots back as that
        // mutation found them.
        var preimage = request.Receipt.ReplayPayload;

        // Either a placement payload or a slot preimage, the two kinds this mount issues.
        var placement = ContentfulPlacementPayload.Is(preimage);

        // A blank payload is refused even if it passes the placement check.
        if (string.IsNullOrWhiteSpace(preimage) || (!placement && !ContentfulItemProvider.IsSlotPreimage(preimage)))
        {
            return Rejected("This composition receipt was not issued by this mount, or carries no slot preimage it can invert.");
        }

        // The request's own expectation of the page revision fences the replay.
        var expected = request.ExpectedRevision;

        // The whole replay is fenced by the caller's current expectation, not by the revision the
        // receipt recorded.
        return Mutate(request.Page, expected, request.Layer, ContentOperation.CompositionRestore, async slots =>
        {
            // A put back names the placements to restore.
            if (request.PutBack is not null)
            {
                // A put back takes precedence over the kind of payload. It is checked first, so a
                // placement payload with a put back goes this way.
                var replaced = await slots.PutBackPlacementsAsync(Coordinate(request.Page), expected.Value, preimage, request.PutBack, cancellationToken).ConfigureAwait(false);
                return Placement(request.Page, replaced);
            }

            // A placement restore is fenced by the revisions the receipt recorded for the entries
            // the original mutation made, keyed by their item id.
            if (placement)
            {
                // MadeFences throws if the receipt names the same item twice, because ToDictionary
                // does not allow duplicate keys.
                var restored = await slots.RestorePlacementAsync(Coordinate(request.Page), expected.Value, preimage, MadeFences(request.Receipt), cancellationToken).ConfigureAwait(false);
                return Placement(request.Page, restored);
            }

            // Restoring slots returns a new preimage, so the restore itself can be undone.
            var (receipt, inverse) = await slots.RestoreSlotsAsync(Coordinate(request.Page), expected.Value, preimage, cancellationToken).ConfigureAwait(false);
            return new Written(receipt, inverse);
        });
    }

    // The backend makes its block entry inside the compound-create call itself, together with its
    // placement, so there is no session to prepare.
    public Task<CompositionContentPlan> PrepareCompoundContentAsync(CompositionContentPreparation request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The null check runs first, so a null request gets ArgumentNullException rather than the
        // unavailable reason.
        throw new ContentWriteUnavailableException(PrepareCompoundContentUnsupportedReason);
    }

    public Task<MutationOutcome> CreateCompoundComponentAsync(CompositionCompoundCreate request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        return Mutate(request.Page, request.ExpectedRevision, request.Layer, ContentOperation.CompositionPaste, async slots =>
        {
            if (!Guid.TryParse(request.ComponentKey, out var pageKey) || pageKey == Guid.Empty)
            {
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.InvalidRequest,
                    "That component key was not issued by this mount.");
            }

            // The entry is made by this call without first values, so any initial content is refused.
            if (request.InitialContent is not null)
            {
                // A refusal thrown inside the write is mapped to a rejection by Mutate.
                // Unsupported refusals are reported as not found.
                throw new ContentOperationRefusedException(ContentOperationRefusalReason.ProviderUnsupported, InitialContentUnsupportedReason);
            }

            var written = await slots.AddPlacedBlockAsync(
                Coordinate(request.Page),
                request.ExpectedRevision.Value,
                pageKey,
                request.SlotKey,
                request.Position,
                request.ContentName,
                request.ContentTypeKey,
                Reused(request.Page, request.Reuse),
                cancellationToken).ConfigureAwait(false);

            return Placement(request.Page, written);
        });
    }

    /// <summary>
    /// The existing entry a request places, which must be named by the page's own store.
    /// </summary>
    private ContentfulBlockReuse? Reused(ContentRef page, MadeItemRevision? reuse)
    {
        if (reuse is null)
        {
            return null;
        }

        // Store ids are compared ordinally, so a store id that differs only in case is refused.
        if (!string.Equals(reuse.Item.StoreId, page.StoreId, StringComparison.Ordinal) || reuse.Item.ItemId == Guid.Empty)
        {
            throw new ContentOperationRefusedException(
                ContentOperationRefusalReason.InvalidRequest,
                "The content to place was not made by this store; nothing was placed.");
        }

        // The reused entry is placed under the revision the caller asserted for it.
        return new ContentfulBlockReuse(reuse.Item.ItemId, reuse.Revision.Value);
    }

    private static IReadOnlyDictionary<Guid, string> MadeFences(MutationReceipt receipt) =>
        receipt.Made.ToDictionary(made => made.Item.ItemId, made => made.Revision.Value);

    /// <summary>
    /// Blocks and revisions are keyed by bare item id and named on the page's store and locale.
    /// </summary>
    private static Written Placement(ContentRef page, ContentfulPlacementWrite written) => new(
        written.PageReceipt,
        written.Payload,
        written.Blocks.Select(item => BlockRef(page, item)).ToArray(),
        written.Placed,
        // Only the pieces this call wrote name a revision.
        (written.MadeRevisions ?? new Dictionary<Guid, string>())
            .Where(made => written.Blocks.Contains(made.Key))
            .Select(made => new MadeItemRevision(
                BlockRef(page, made.Key),
                RevisionToken.From(made.Value),
                // The revision a restore returned the content to, when the write reported one.
                written.MadeRestoredTo is { } restored && restored.TryGetValue(made.Key, out var revision)
                    ? RevisionToken.From(revision)
                    : null))
            .ToArray(),
        written.Warnings,
        written.PlacedAll);

    /// <summary>
    /// A block the composition places, named by the page it is placed on and its item id.
    /// </summary>
    private static ContentRef BlockRef(ContentRef page, Guid block) =>
        new(page.StoreId, block, page.Locale, VersionSelector.Unversioned);

    private async Task<MutationOutcome> Mutate(
        ContentRef page,
        RevisionToken expectedRevision,
        string? layer,
        ContentOperation operation,
        Func<ContentfulPageSlots, Task<Written>> write)
    {
        RequireOwnStore(page);

        // A moving reference can resolve to another version between the read and the write. Only
        // an exact coordinate can be fenced by a revision.
        if (page.IsMoving)
        {
            return Reject("A composition mutation names an exact coordinate.");
        }

        // Any named layer, even an empty string, is refused because this mount has one unnamed
        // layer.
        if (layer is not null)
        {
            return Reject("This mount has one composition layer and advertises none.");
        }

        // The read check comes before the edit check, so a caller who may not read gets the read
        // refusal and learns nothing about edit rights.
        if (!_access.MayRead(page))
        {
            return new MutationOutcome.Rejected(RejectionKind.Authorization, "You may not read this page.");
        }

        if (!_access.MayEdit(page))
        {
            return new MutationOutcome.Rejected(RejectionKind.Authorization, "You may not change this page's composition.");
        }

        // The page factory may return null for a page that is not composed here. That case is
        // reported as not found, not thrown.
        var composed = _pages(page);

        if (composed is null)
        {
            return new MutationOutcome.Rejected(RejectionKind.Applicability, "This page is not composed on this mount.");
        }

        try
        {
            // Notices are sent only after the write returns. A thrown write reaches the catch
            // blocks below and sends none.
            var written = await composed.WriteAsync(write).ConfigureAwait(false);
            var outcome = new MutationOutcome.Succeeded(
                Receipt(operation, page, expectedRevision, written));

            _changes?.Notify(new ChangeNotice(page, ContentChangeKind.Structure, _backendId));

            // Each entry the write created is reported as a content change.
            foreach (var created in written.Created ?? [])
            {
                _changes?.Notify(new ChangeNotice(created, ContentChangeKind.ItemChanged, _backendId));
            }

            // Every other owner the placement payload names has its layout reported as changed too.
            foreach (var segment in ContentfulPlacementPayload.Read(written.Preimage)?.Segments ?? [])
            {
                // The page itself was already reported above, so only other owners named in the
                // payload are reported here. This avoids a duplicate layout notice for the page.
                if (segment.Owner != page.ItemId)
                {
                    _changes?.Notify(new ChangeNotice(BlockRef(page, segment.Owner), ContentChangeKind.Structure, _backendId));
                }
            }

            return outcome;
        }
        catch (ContentfulCompoundPartialException partialFailure)
        {
            // Without a creation receipt, or when the link may have landed, the outcome is uncertain;
            // otherwise the created entry is reported with a receipt that arms its restore.
            var creation = partialFailure.Evidence.CreationReceipt;
            // The outcome counts as uncertain when no creation receipt came back or when the page
            // link was seen to land. In either case the page may already hold the placement, so a
            // receipt that undoes only the entry could leave a dangling placement.
            if (creation is null || partialFailure.Evidence.LinkObserved)
            {
                return new MutationOutcome.Uncertain(
                    new MutationReceipt(operation, page, new UndoAvailability.Unavailable("There is no undo until the write is confirmed.")),
                    MutationProbeHandle.From("contentful:" + operation + ":" + page + ":" + partialFailure.Evidence.Reason));
            }

            var madeBlock = BlockRef(page, creation.CreatedCoordinate.Item.ItemId);
            // Only the created entry failed to be placed. Its receipt names the page and the entry
            // and carries an unplaced placement payload, so a restore can remove the entry. The
            // entry's own revision fences that restore.
            var made = new MutationReceipt(
                operation,
                new[] { page, madeBlock },
                new UndoAvailability.Available(expectedRevision.Value),
                replayPayload: ContentfulPlacementPayload.WriteUnplaced(page.ItemId, [madeBlock.ItemId]),
                made: new[] { new MadeItemRevision(madeBlock, RevisionToken.From(creation.ExpectedRevision)) });
            // A stop that carries a current revision is also reported as a conflict. The caller
            // can then reload and retry the link.
            var stop = partialFailure.Evidence.StoppedBy;
            return new MutationOutcome.Partial(
                new[] { new MutationStep($"A block entry was created at {creation.CreatedCoordinate.Item.ItemId:D}.", made) },
                new[] { new MutationStep($"The page link was not acknowledged: {partialFailure.Evidence.Reason}") },
                stop is null ? null : new MutationOutcome.Conflict(stop.CurrentRevision is null ? null : RevisionToken.From(stop.CurrentRevision), stop.Kind));
        }
        catch (ContentfulPlacementStoppedException partialFailure)
        {
            // A stop with no completed phase and an unknown outcome is uncertain; otherwise the
            // completed part is reported with its own receipt, or as reviewed rather than replayed.
            if (partialFailure.Completed is null && partialFailure.Uncertain)
            {
                // With no completed phase and an unknown result, no part of the change can be
                // described, so only a probe handle is returned.
                return new MutationOutcome.Uncertain(
                    new MutationReceipt(operation, page, new UndoAvailability.Unavailable("There is no undo until the write is confirmed.")),
                    MutationProbeHandle.From("contentful:" + operation + ":" + page + ":" + partialFailure.Message));
            }

            // A completed phase gets the same receipt a full success would build, so its preimage
            // can still arm a replay. Without a completed phase the receipt refuses replay.
            var completed = partialFailure.Completed;
            var step = completed is not null
                ? new MutationStep("Part of the change was made.", Receipt(operation, page, expectedRevision, Placement(page, completed)))
                : new MutationStep("Part of the change was made.", new MutationReceipt(operation, page, new UndoAvailability.Unavailable("A half-completed change is reviewed, not replayed.")));

            return new MutationOutcome.Partial(
                new[] { step },
                new[] { new MutationStep(partialFailure.Message) });
        }
        catch (ContentRevisionConflictException conflict)
        {
            // A conflict with no current revision is reported with a null token, and the caller
            // must reload to learn the revision.
            return new MutationOutcome.Conflict(conflict.CurrentRevision is null ? null : RevisionToken.From(conflict.CurrentRevision), conflict.Kind);
        }
        catch (ContentRevisionRequiredException required)
        {
            // The write required a revision the request did not assert.
            return new MutationOutcome.Rejected(RejectionKind.Applicability, required.Message);
        }
        catch (ContentReadOnlyException readOnly)
        {
            // A read-only backend is reported as forbidden, the same as a refused edit check.
            return new MutationOutcome.Rejected(RejectionKind.Authorization, readOnly.Message);
        }
        catch (ContentWriteUnavailableException unavailable)
        {
            // A write that cannot be made here is reported as not found, matching unsupported
            // refusals.
            return new MutationOutcome.Rejected(RejectionKind.Applicability, unavailable.Message);
        }
        catch (ContentOperationRefusedException refusal)
        {
            // An unsupported request is reported apart from plain invalid input.
            return new MutationOutcome.Rejected(
                refusal.Reason is ContentOperationRefusalReason.ProviderUnsupported
                    ? RejectionKind.Applicability
                    : RejectionKind.Validation,
                refusal.Message);
        }
    }

    private static MutationReceipt Receipt(
        ContentOperation operation,
        ContentRef page,
        RevisionToken expectedRevision,
        Written written)
    {
        var receipt = written.Receipt;

        // The page and every block entry the call created.
        var references = new List<ContentRef> { page };
        references.AddRange(written.Created ?? []);

        // A preimage arms a replay; without one the receipt says the change is not replayable.
        UndoAvailability undo = !string.IsNullOrWhiteSpace(written.Preimage)
            ? new UndoAvailability.Available(receipt.Revision ?? expectedRevision.Value)
            : new UndoAvailability.Unavailable("This mutation issued no slot preimage, so it cannot be put back by replay.");

        return new MutationReceipt(
            operation,
            references,
            undo,
            newRevision: receipt.Revision is null ? null : RevisionToken.From(receipt.Revision),
            replayPayload: written.Preimage,
            warnings: Warnings(receipt.Warning, written.Warnings),
            placement: operation is ContentOperation.CompositionAdd or ContentOperation.CompositionPaste or ContentOperation.CompositionPaste ? written.Placed : null,
            made: written.Made,
            // A paste names every component it placed.
            placements: operation == ContentOperation.CompositionPaste ? written.PlacedAll : null);
    }

    /// <summary>
    /// The page write's warning first, then any the placement write kept.
    /// </summary>
    private static string[]? Warnings(string? pageWarning, IReadOnlyList<string>? kept)
    {
        var all = new List<string>();

        if (pageWarning is not null)
        {
            all.Add(pageWarning);
        }

        if (kept is not null)
        {
            all.AddRange(kept);
        }

        // When there are no warnings the result is null rather than an empty array.
        return all.Count == 0 ? null : all.ToArray();
    }

    private static ContentRef Exact(ContentRef reference)
    {
        // A reference that is already unversioned is returned as it is, so no copy is made.
        return reference.Version.IsUnversioned
            ? reference
            : reference.WithVersion(VersionSelector.Unversioned);
    }

    /// <summary>
    /// The trailing zero is passed for every mutation; no caller here varies it.
    /// </summary>
    private static ContentEditCoordinate Coordinate(ContentRef page) =>
        new(page.ToAddress(), page.Locale, 0);

    private void RequireOwnStore(ContentRef reference)
    {
        // Store ids are compared ordinally. A mismatch throws instead of rejecting, because it
        // means the reference was routed to the wrong backend.
        if (!string.Equals(reference.StoreId, _storeId, StringComparison.Ordinal))
        {
            throw new ArgumentException($"This backend owns {_storeId} and was handed {reference.StoreId}.", nameof(reference));
        }
    }

    /// <summary>
    /// Whitespace-only names are refused along with null and empty ones.
    /// </summary>
    private static string Named(string value, string argument) =>
        !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new ArgumentException("A backend and its store name themselves.", argument);

    private static MutationOutcome Reject(string message) => new MutationOutcome.Rejected(RejectionKind.Validation, message);

    private static Task<MutationOutcome> Rejected(string message) => Task.FromResult<MutationOutcome>(Reject(message));

    /// <summary>
    /// One mutation's write: its receipt, the preimage a replay inverts, the block entries it
    /// created, what it placed, the revisions of the entries it made, any warnings, and every
    /// component a placements write placed.
    /// </summary>
    private sealed record Written(
        ContentConditionalWriteReceipt Receipt,
        string Preimage,
        IReadOnlyList<ContentRef>? Created = null,
        PlacedComponent? Placed = null,
        IReadOnlyList<MadeItemRevision>? Made = null,
        IReadOnlyList<string>? Warnings = null,
        IReadOnlyList<PlacedComponent>? PlacedAll = null);

    /// <summary>
    /// This text is thrown as the exception message, so callers see it as the rejection reason.
    /// </summary>
    internal const string PrepareCompoundContentUnsupportedReason =
        "A Contentful compound create makes its block entry together with its placement, where the block type decides the folder and the fields; this mount does not prepare compound content apart from a component. Nothing was read.";

    internal const string InitialContentUnsupportedReason =
        "A Contentful compound create makes its block entry without first values here; set its fields after it is placed. Nothing was created.";
}
