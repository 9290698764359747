using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit;
using Ixrovik.Operations;
using Ixrovik.Typo3.Writes;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// Replays a TYPO3 receipt through the service that issued it: a field save through editable
/// content, a composition change through the composition, a structure change through the
/// mutations. Each replay is fenced by the revision the receipt made.
/// </summary>
internal sealed class Typo3Undo : IContentUndo
{
    private const string Cms = "TYPO3";

    internal const string NoCreatedGraphReason = "This TYPO3 store issues no created-graph receipt, so there is no created graph to reverse; nothing was deleted.";

    private readonly Typo3EditableContent _editable;
    private readonly Typo3ContentMutations _mutations;
    private readonly Typo3Composition _composition;

    public Typo3Undo(Typo3EditableContent editable, Typo3ContentMutations mutations, Typo3Composition composition)
    {
        _editable = editable ?? throw new ArgumentNullException(nameof(editable));
        _mutations = mutations ?? throw new ArgumentNullException(nameof(mutations));
        _composition = composition ?? throw new ArgumentNullException(nameof(composition));
    }

    public async Task<MutationOutcome> ReplayAsync(MutationReceipt receipt, CancellationToken cancellationToken = default)
    {
        // Receipts the shared replay rules reject are returned before anything is read.
        if (ReceiptReplay.Unavailable(receipt) is { } unavailable)
        {
            return unavailable;
        }

        var touched = receipt.Touched[0];
        // A receipt from another store is refused rather than replayed against this one.
        if (!StringComparer.Ordinal.Equals(touched.StoreId, _editable.StoreId))
        {
            return ReceiptReplay.NotIssued(Cms);
        }

        var fence = ReceiptReplay.Fence(receipt);

        if (Typo3ReplayPayload.TryRead(receipt.ReplayPayload) is { } fields)
        {
            // A field save recorded in another locale is refused rather than put back in this one.
            return string.Equals(touched.Locale, fields.Locale, StringComparison.OrdinalIgnoreCase)
                ? await _editable.ReplayAsync(touched, fence, fields, cancellationToken).ConfigureAwait(false)
                : ReceiptReplay.NotIssued(Cms);
        }

        if (Typo3CompositionPayload.TryRead(receipt.ReplayPayload) is not null
            && CompositionOperations.Contains(receipt.Operation))
        {
            return await _composition
                .RestoreCompositionAsync(new CompositionRestore(touched, fence, receipt), cancellationToken)
                .ConfigureAwait(false);
        }

        if (Typo3StructurePayload.TryRead(receipt.ReplayPayload) is { } structure)
        {
            return await _mutations.ReplayAsync(receipt, structure, cancellationToken).ConfigureAwait(false);
        }

        // A payload none of the three reads was not issued by this store.
        return ReceiptReplay.NotIssued(Cms);
    }

    /// <summary>Legacy records are always refused.</summary>
    public Task<MutationOutcome> ReplayLegacyAsync(LegacyChange record, CancellationToken cancellationToken = default)
        => ReceiptReplay.RefuseLegacyRow(record, Cms);

    public Task<ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(
        ContentCreatedGraphUndoRequest request,
        CancellationToken cancellationToken = default)
        => ReceiptReplay.RefuseCreatedGraph(request, NoCreatedGraphReason);
}
