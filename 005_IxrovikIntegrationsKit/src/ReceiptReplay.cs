using Ixrovik.Content;
using Ixrovik.Content.Contracts;

namespace Ixrovik.Integrations.Kit;

/// <summary>
/// The replay rules every mounted store's undo applies alike before its own replayers run: what makes a receipt
/// unreplayable, the fence a replay is held to, and the refusals for what a store never issued.
/// </summary>
public static class ReceiptReplay
{
    /// <summary>
    /// Why <paramref name="receipt"/> cannot be replayed at all, or null when it can: it carries no replay payload,
    /// its undo is unavailable or expired, or it names no revision the change left to fence the replay on.
    /// </summary>
    public static MutationOutcome? Unavailable(MutationReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (string.IsNullOrWhiteSpace(receipt.ReplayPayload))
            return Refused("This receipt carries nothing to replay. Nothing was changed.");
        if (receipt.Undo is UndoAvailability.Unavailable unavailable)
            return Refused(unavailable.Reason);
        if (receipt.Undo is UndoAvailability.Expired)
            return Refused("This change can no longer be undone: its undo window has closed. Nothing was changed.");
        if (receipt.NewRevision is null)
            return Refused("This receipt names no revision the change left, so its undo cannot be fenced. Nothing was changed.");
        return null;
    }

    /// <summary>The revision the change left, which a replay expects to find; only for a receipt <see cref="Unavailable"/> passed.</summary>
    /// <exception cref="InvalidOperationException">The receipt names no revision the change left.</exception>
    public static RevisionToken Fence(MutationReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return receipt.NewRevision
            ?? throw new InvalidOperationException("A receipt without the revision its change left fences no replay.");
    }

    /// <summary>The refusal of a receipt this <paramref name="cms"/> store did not issue.</summary>
    public static MutationOutcome NotIssued(string cms) =>
        Refused($"This receipt was not issued by this {cms} store. Nothing was changed.");

    /// <summary>The refusal of a schema 1 row: a <paramref name="cms"/> store never wrote one, so none is replayed.</summary>
    public static Task<MutationOutcome> RefuseLegacyRow(LegacyChange record, string cms)
    {
        ArgumentNullException.ThrowIfNull(record);
        return Task.FromResult(Refused($"This {cms} store never wrote a schema 1 row, so this recorded change is not replayed here. Nothing was changed."));
    }

    /// <summary>The refusal of a created-graph undo by a store that issues no created-graph receipt, for <paramref name="reason"/>.</summary>
    public static Task<ContentCreatedGraphUndoOutcome> RefuseCreatedGraph(ContentCreatedGraphUndoRequest request, string reason)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return Task.FromResult(ContentCreatedGraphUndoOutcome.RefusedBeforeMutation(reason));
    }

    private static MutationOutcome Refused(string message) =>
        new MutationOutcome.Rejected(MutationOutcome.RejectionKind.Applicability, message);
}
