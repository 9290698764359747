/*
 * Reverses a single mutation receipt for this Magnolia store by reading its replay payload and
 * passing it to the component that can restore it. The first touched node fixes the store and
 * locale the receipt must match. The fence taken from the receipt goes along with each restore.
 * Legacy change rows and created-graph undo are refused outright.
 */
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Writes;
using Ixrovik.Operations;

namespace Ixrovik.Magnolia.Contracts;

internal sealed class MagnoliaUndo : IContentUndo
{
    private readonly MagnoliaEditableContent _editable;
    private readonly MagnoliaComposition _composition;
    private readonly MagnoliaContentMutations _mutations;
    private const string Cms = "Magnolia";

    internal const string NoCreatedGraphReason = "This Magnolia store issues no created-graph receipt, so there is no created graph to reverse; nothing was deleted.";

    public MagnoliaUndo(MagnoliaEditableContent editable, MagnoliaComposition composition, MagnoliaContentMutations mutations)
    {
        _editable = editable ?? throw new ArgumentNullException(nameof(editable));
        _composition = composition ?? throw new ArgumentNullException(nameof(composition));
        _mutations = mutations ?? throw new ArgumentNullException(nameof(mutations));
    }

    public async Task<MutationOutcome> ReplayAsync(MutationReceipt receipt, CancellationToken cancellationToken = default)
    {
        if (ReceiptReplay.Unavailable(receipt) is { } unavailable)
        {
            return unavailable;
        }

        // Only the first touched node is checked; a receipt from another store is reported as not
        // issued here rather than replayed.
        var node = receipt.Touched[0];
        if (!StringComparer.Ordinal.Equals(node.StoreId, _editable.StoreId))
        {
            return ReceiptReplay.NotIssued(Cms);
        }

        var fence = ReceiptReplay.Fence(receipt);

        // Payload kinds are tried in a fixed order and the first that reads wins: field replay,
        // then part replay, then composition, then structure.
        var payload = MagnoliaReplayPayload.TryRead(receipt.ReplayPayload);
        if (payload is not null)
        {
            // Locales are compared case-insensitively; a payload for a different locale than the
            // node's is refused rather than applied.
            return string.Equals(node.Locale, payload.Locale, StringComparison.OrdinalIgnoreCase)
                ? await _editable.ReplayAsync(node, fence, payload, cancellationToken).ConfigureAwait(false)
                : ReceiptReplay.NotIssued(Cms);
        }

        var partPayload = MagnoliaPartPayload.TryRead(receipt.ReplayPayload);
        if (partPayload is not null)
        {
            return string.Equals(node.Locale, partPayload.Locale, StringComparison.OrdinalIgnoreCase)
                ? await _editable.ReplayPartAsync(node, fence, partPayload, cancellationToken).ConfigureAwait(false)
                : ReceiptReplay.NotIssued(Cms);
        }

        // A composition payload is replayed only for an operation listed in CompositionOperations;
        // otherwise the structure payload check still runs.
        if (MagnoliaCompositionPayload.TryRead(receipt.ReplayPayload) is not null
            && CompositionOperations.Contains(receipt.Operation))
        {
            return await _composition
                .RestoreCompositionAsync(new CompositionRestore(node, fence, receipt), cancellationToken)
                .ConfigureAwait(false);
        }

        var structurePayload = MagnoliaStructurePayload.TryRead(receipt.ReplayPayload);
        if (structurePayload is not null)
        {
            return await _mutations.ReplayAsync(receipt, structurePayload, cancellationToken).ConfigureAwait(false);
        }

        return ReceiptReplay.NotIssued(Cms);
    }

    public Task<MutationOutcome> ReplayLegacyAsync(LegacyChange record, CancellationToken cancellationToken = default)
        => ReceiptReplay.RefuseLegacyRow(record, Cms);

    /// <summary>
    /// Every request is refused with NoCreatedGraphReason, whatever it contains.
    /// </summary>
    public Task<ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(
        ContentCreatedGraphUndoRequest request,
        CancellationToken cancellationToken = default)
        => ReceiptReplay.RefuseCreatedGraph(request, NoCreatedGraphReason);
}
