using System.Text.Json;
using Ixrovik.Operations;

namespace Ixrovik.Content.Contracts
{
    public interface IContentUndo
    {
        /// <summary>
        /// Replays a recorded mutation from its receipt; ReplayDirection lists Undo and Redo.
        /// </summary>
        Task<MutationOutcome> ReplayAsync(
            MutationReceipt receipt,
            CancellationToken cancellationToken = default);

        // The shelved minimal legacy transport path: transports capture a
        // LegacyChange record from the six transport operations.
        Task<MutationOutcome> ReplayLegacyAsync(
            LegacyChange record,
            CancellationToken cancellationToken = default);

        // Undo-marker undo for a newly created item: recursively deletes the
        // graph only if it is structurally, immutably clean (proof E-0084).
        Task<ContentCreatedGraphUndoOutcome> UndoCreatedGraphAsync(
            ContentCreatedGraphUndoRequest request,
            CancellationToken cancellationToken = default);
    }
}
