using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Operations;

namespace Ixrovik.Umbraco.Contracts;

/// <summary>
/// The Umbraco Content Undo Contract over documents, through the same Core
/// Content Operations Composition that performed the edit. A content
/// variation is restored over the API's variation fences, and a composition
/// body as one: create what it deleted, rename what it renamed, remove what
/// it created.
///
/// A structural, schedule or media receipt is reversed by its own replayer
/// when this one was wired with it. A receipt minted by another store is
/// refused rather than acted on, and a receipt with no replay payload is
/// refused before any of it: there is nothing to reverse it by.
/// </summary>
internal sealed class UmbracoUndo : IContentUndo
{
    private readonly UmbracoEditableContent _editable;
    private readonly UmbracoContentComposition _composition;
    private readonly UmbracoMutations? _mutations;
    private readonly UmbracoPublishing? _publishing;
    private readonly UmbracoContentMedia? _media;
    private const string Cms = "Umbraco";

    // No ReceiptKind decides which replayer fits: only the payload names the
    // directions, and payloads are codec-private. This store issues no
    // created-graph receipt, so there is nothing to reverse and nothing was
    // deleted.
    internal const string NoCreatedGraphReason =
        "This Umbraco store issues no created-graph receipt (a copy's receipt is replayed as any structural receipt), " +
        "so there is no created graph to reverse; nothing was deleted.";

    public UmbracoUndo(
        UmbracoEditableContent editable,
        UmbracoContentComposition composition,
        UmbracoMutations? mutations = null,
        UmbracoPublishing? publishing = null,
        UmbracoContentMedia? media = null)
    {
        _editable = editable ?? throw new ArgumentNullException(nameof(editable));
        _composition = composition ?? throw new ArgumentNullException(nameof(composition));
        _mutations = mutations;
        _publishing = publishing;
        _media = media;
    }

    public async Task<MutationOutcome> ReplayAsync(MutationReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Each optional replayer is tried only when wired and only when its codec accepts the
        // payload; the first match takes the receipt, so the order decides which replayer handles
        // a payload more than one could read.
        if (_mutations is not null && UmbracoStructureReplay.TryRead(receipt.ReplayPayload) is not null)
        {
            return await _mutations.ReplayAsync(receipt, cancellationToken).ConfigureAwait(false);
        }
        if (_publishing is not null && UmbracoSchedulePayload.IsSchedule(receipt.ReplayPayload))
        {
            return await _publishing.ReplayScheduleAsync(receipt, cancellationToken).ConfigureAwait(false);
        }
        if (_media is not null && UmbracoMediaReplay.TryRead(receipt.ReplayPayload) is not null)
        {
            return await _media.ReplayAsync(receipt, cancellationToken).ConfigureAwait(false);
        }

        // A receipt with no replay payload is answered here, before Touched[0] is read.
        if (ReceiptReplay.Unavailable(receipt) is { } unavailable)
        {
            return unavailable;
        }

        var target = receipt.Touched[0];

        if (CompositionOperations.Contains(receipt.Operation))
        {
            // Composition edits are checked against this store before restoring, so a receipt from
            // another store is refused rather than replayed here.
            if (!StringComparer.Ordinal.Equals(target.StoreId, _editable.StoreId))
            {
                return ReceiptReplay.NotIssued(Cms);
            }
            return await _composition.RestoreCompositionAsync(
                new CompositionRestore(target, ReceiptReplay.Fence(receipt), receipt: receipt),
                cancellationToken).ConfigureAwait(false);
        }

        if (!StringComparer.Ordinal.Equals(target.StoreId, _editable.StoreId))
        {
            return ReceiptReplay.NotIssued(Cms);
        }

        // A body the codec will not read is not this receipt's. A block's edit
        // names the block; any other names the document.
        UmbracoReplayPayload? payload = UmbracoReplayPayload.TryRead(receipt.ReplayPayload);
        if (payload is not null)
        {
            var owner = payload.Block ?? payload.Document;
            // The payload must name the touched item (the block for a block edit, else the
            // document) and the same locale, compared case-insensitively; any mismatch means the
            // receipt was not issued for this target.
            if (owner != target.ItemId || !StringComparer.OrdinalIgnoreCase.Equals(target.Locale, payload.Locale))
            {
                return ReceiptReplay.NotIssued(Cms);
            }
            return await _editable.ReplayAsync(target, ReceiptReplay.Fence(receipt), payload, cancellationToken).ConfigureAwait(false);
        }

        // A payload none of the codecs read is refused as not issued by this store.
        return ReceiptReplay.NotIssued(Cms);
    }

    public Task<MutationOutcome> ReplayLegacyAsync(LegacyChange record, CancellationToken cancellationToken = default)
        => ReceiptReplay.RefuseLegacyRow(record, Cms);

    public Task<ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(ContentCreatedGraphUndoRequest request, CancellationToken cancellationToken = default)
        => ReceiptReplay.RefuseCreatedGraph(request, NoCreatedGraphReason);
}
