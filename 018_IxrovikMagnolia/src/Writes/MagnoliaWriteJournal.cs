using Ixrovik.Content;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Ixrovik.Magnolia.Writes;

/// <summary>A Magnolia write's own account with the local change journal: the shared journalled writes under the Magnolia store's id.</summary>
internal sealed class MagnoliaWriteJournal
{
    /// <summary>
    /// This holds the shared journalled writes, already bound to the store id and to the "Magnolia"
    /// name.
    /// </summary>
    readonly JournalledWrites _writes;

    /// <summary>A null <paramref name="journal"/> journals nothing.</summary>
    public MagnoliaWriteJournal(ILocalWriteJournal? journal, string? storeId, ILogger? logger = null)
    {
        // A blank store id throws here, whether or not a journal is given. Journal entries are
        // keyed under the store id, so an empty one would file them under no store.
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        // The store id is read through a closure each time it is needed, but the parameter is
        // never reassigned, so every read gives the value checked above.
        _writes = new JournalledWrites(journal, () => storeId, "Magnolia",
            // The sender's own test of whether a failed send wrote nothing.
            JournalledMutationSends.ProvesNothingWritten, logger);
    }

    /// <summary>Whether the writes are journalled at all.</summary>
    public bool Participates => _writes.Participates;

    /// <param name="send">The send itself, run once inside the journalled write.</param>
    public Task<MutationSendResult<MutationAnswer>> RunAsync(NodeAddress node, ItemToken? fence,
        Func<Task<MutationSendResult<MutationAnswer>>> send, IReadOnlyList<LocalWriteDelta>? deltas, CancellationToken cancellationToken)
    {
        // Both checks run before anything is journalled or sent, so a null node or send leaves the
        // journal untouched.
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(send);

        // Identity is the node's native id under the kind "node". The expected revision comes from
        // the fence, and it is null when no fence is given. The new revision is read from the
        // answer for this node's own workspace and uuid.
        return JournalledMutationSends.RunAsync(_writes, NodeKind, MagnoliaRevisions.NativeIdOf(node),
            () => MagnoliaRevisions.Of(fence), send,
            answer => MagnoliaRevisions.Of(answer.ItemTokenOf(node.Workspace, node.Uuid)), deltas, cancellationToken);
    }

    /// <summary>The native kind this backend's identities are journalled under.</summary>
    const string NodeKind = "node";
}
