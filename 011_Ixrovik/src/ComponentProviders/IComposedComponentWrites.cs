/*
 * Writes to a page's composed components under a revision fence: add, move and remove instances by
 * slot and position, restore from history envelopes, and adopt owner revision moves.
 */
using System;

namespace Ixrovik.ComponentProviders;

internal interface IComposedComponentWrites
{
    Ixrovik.Content.Contracts.RevisionToken Fence { get; }

    string EndedReason { get; }

    Ixrovik.Content.Contracts.ContentRef Page { get; }

    void Resume(Ixrovik.Content.Contracts.RevisionToken revision);

    Ixrovik.Content.Contracts.RevisionToken Current();

    ComposedComponentWrite Add(string slotKey, int position, Guid componentTypeId, string name);

    ComposedComponentWrite Move(string instanceKey, string slotKey, int position);

    ComposedComponentWrite Remove(string instanceKey);

    Ixrovik.Content.Contracts.MutationReceipt Restore(Ixrovik.Operations.ContractHistoryEnvelope receipt);

    /// <summary>
    /// Like Restore, but takes a predicate over two revision tokens that decides which steps count
    /// as its own.
    /// </summary>
    Ixrovik.Content.Contracts.MutationReceipt RestoreUnderRule(
        Ixrovik.Operations.ContractHistoryEnvelope receipt,
        Ixrovik.Operations.CompositionHistory note,
        Func<Ixrovik.Content.Contracts.RevisionToken, Ixrovik.Content.Contracts.RevisionToken, bool> ownSteps);

    void Adopt(Ixrovik.Content.Contracts.OwnerRevisionMove move);
}
