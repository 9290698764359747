using System.Threading.Tasks;
using Ixrovik.Content;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Writes;

/// <summary>The Magnolia site's own write discipline: the lane each item is written under, and the in-memory register of this instance's own saves, deletions and activations.</summary>
internal sealed class MagnoliaWrites
{
    /// <summary>How long a noted own save is remembered.</summary>
    public static readonly TimeSpan OwnLifetime = TimeSpan.FromHours(1);

    /// <summary>How long a noted own deletion or activation is remembered.</summary>
    public static readonly TimeSpan OwnDeletionLifetime = TimeSpan.FromMinutes(10);

    /// <summary>The saves register's capacity bound.</summary>
    public const int OwnCapacity = 8192;

    /// <summary>The deletions and activations registers' capacity bound.</summary>
    public const int OwnDeletionCapacity = 1024;

    /// <summary>Own saves, keyed by <c>workspace/uuid/ordinal</c>.</summary>
    readonly RecentNotes<(string, string, long), byte> _own;

    /// <summary>Addresses this instance deleted, each with the ordinal its deletion fenced and the ordinal of the removal event claimed for it, if any.</summary>
    readonly RecentNotes<NodeAddress, (long FenceOrdinal, long? SeenOrdinal)> _ownDeletions;

    /// <summary>Activations this instance just made, keyed by node and action.</summary>
    readonly RecentNotes<(NodeAddress Node, string Action), ActivationNote> _ownActivations;

    /// <summary>Each item's own write lane, keyed by its address.</summary>
    public ItemWriteLanes<NodeAddress> Lanes { get; } = new();

    /// <summary>The write layers share the switchboard's instance of each.</summary>
    /// <param name="time">A test's clock; the system clock everywhere else.</param>
    public MagnoliaWrites(MutationSender<MutationAnswer> sender, MagnoliaWriteJournal journal, TimeProvider? time = null)
    {
        // The sender and the journal are shared with the other write layers, so each one must be
        // the same instance the switchboard holds.
        Sender = sender ?? throw new ArgumentNullException(nameof(sender));
        Journal = journal ?? throw new ArgumentNullException(nameof(journal));
        time ??= TimeProvider.System;

        // Saves are kept longer and in larger numbers than deletions or activations. At most 8192
        // saves are kept, each for one hour, and at most 1024 of each other kind, each for ten
        // minutes.
        _own = new RecentNotes<(string, string, long), byte>(OwnCapacity, OwnLifetime, time);
        _ownDeletions = new RecentNotes<NodeAddress, (long, long?)>(OwnDeletionCapacity, OwnDeletionLifetime, time);
        _ownActivations = new RecentNotes<(NodeAddress, string), ActivationNote>(OwnDeletionCapacity, OwnDeletionLifetime, time);
    }

    public MutationSender<MutationAnswer> Sender { get; }

    public MagnoliaWriteJournal Journal { get; }

    /// <summary>One item's own mutation, sent under its lane through the journal.</summary>
    public async Task<MutationSendResult<MutationAnswer>> RunAsync(NodeAddress node, ItemToken? fence, string endpoint, object body, string? subject,
        IReadOnlyList<LocalWriteDelta>? deltas, CancellationToken cancellationToken)
    {
        // The lane is entered before the mutation id is made and before the journal entry begins.
        // Two writes to one item therefore never overlap. The lane is released only after the
        // journal has recorded the result.
        using var lane = await Lanes.EnterAsync(node, cancellationToken).ConfigureAwait(false);

        // One id is made per write and reused by the send inside the journal. An unknown result
        // can then be looked up by this same id.
        var mutationId = Sender.NewId();

        return await Journal.RunAsync(node, fence, async () =>
        {
            var result = await Sender.SendAsync(endpoint, body, subject, mutationId, cancellationToken).ConfigureAwait(false);

            // Own revisions are noted inside the journalled send, before the lane is released, so
            // an event for this save can already be recognised as soon as it arrives.
            NoteAnswered(result);
            return result;
        }, deltas, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Notes each revision an answer holds as this instance's own save.</summary>
    void NoteAnswered(MutationSendResult<MutationAnswer> result)
    {
        if (result is not MutationSendResult<MutationAnswer>.Answered answered)
        {
            return;
        }

        // An answer without revisions notes nothing. A revision whose token cannot be parsed is
        // skipped, and the rest are still noted.
        foreach (MutationRevision revision in answered.Answer.Revisions ?? [])
        {
            if (!ItemToken.TryParse(revision.Token, out ItemToken? token))
            {
                continue;
            }

            // The uuid is lower-cased here and in IsOwn, so an event spelling it in another case
            // still matches. The workspace is compared as it is written.
            _own.Note((revision.Workspace, token.Uuid.ToLowerInvariant(), token.Ordinal), 0);

            // The node was written again, so a deletion noted for it no longer stands.
            if (NodeAddress.TryParse(revision.Workspace + ":" + token.Uuid, out NodeAddress address))
            {
                // The save is noted before the deletion note is dropped. A node written again
                // after its removal stops counting as deleted by this instance.
                _ownDeletions.Remove(address);
            }
        }
    }

    /// <summary>One removal: sent under the item's lane, and noted as this instance's own deletion once answered or committed.</summary>
    public async Task<MutationSendResult<MutationAnswer>> DeleteAsync(NodeAddress node, long fenceOrdinal, string endpoint, object body,
        string? subject, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(node);

        // The removal goes through the same lane and journal as any write, with no fence and no
        // deltas.
        MutationSendResult<MutationAnswer> result = await RunAsync(node, null, endpoint, body, subject, null, cancellationToken)
            .ConfigureAwait(false);

        // An unknown result notes nothing.
        if (result is MutationSendResult<MutationAnswer>.Answered or MutationSendResult<MutationAnswer>.Committed)
        {
            // The deletion is noted after the lane is released. Any later note for the same node
            // replaces this one.
            _ownDeletions.Note(node, (fenceOrdinal, null));
        }

        return result;
    }

    /// <summary>Whether a node event is one of this instance's own saves.</summary>
    public bool IsOwn(string workspace, string uuid, long ordinal) => _own.TryGet((workspace, uuid.ToLowerInvariant(), ordinal), out _);

    /// <summary>Whether a node deletion is this instance's own removal.</summary>
    public bool IsOwnDeletion(string workspace, string uuid, long ordinal)
    {
        // An address that cannot be parsed, or a node with no note, is never this instance's own
        // deletion.
        if (!NodeAddress.TryParse(workspace + ":" + uuid, out NodeAddress node) || !_ownDeletions.TryGet(node, out (long FenceOrdinal, long? SeenOrdinal) removal))
        {
            return false;
        }

        // Once a removal event has been claimed, only that event's ordinal matches. Repeats of the
        // same event still match; other removals do not.
        if (removal.SeenOrdinal is long claimed)
        {
            return claimed == ordinal;
        }

        // With a fence of 5, events at ordinals 5 or lower belong to versions the removal
        // replaced. The first event at 6 or higher is claimed.
        if (ordinal <= removal.FenceOrdinal)
        {
            return false; // Not later than the version the removal fenced
        }

        _ownDeletions.Replace(node, (removal.FenceOrdinal, ordinal)); // Claims this one removal event only
        return true;
    }

    /// <summary>Notes one own activation of <c>path</c> (or, when <paramref name="below"/>, of its descendants too) under the given action.</summary>
    public Guid NoteOwnActivation(NodeAddress node, string path, string action, bool below)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Each note gets its own id, so it can be withdrawn later without touching a newer note
        // under the same node and action.
        Guid id = Guid.NewGuid();

        _ownActivations.Note((node, action), new ActivationNote(path ?? "", below, id));

        return id;
    }

    /// <summary>Takes an activation's own note back.</summary>
    public void WithdrawOwnActivation(NodeAddress node, string action, Guid noteId)
    {
        ArgumentNullException.ThrowIfNull(node);
        // The note is removed only if its id still matches. If another activation has since
        // replaced it, the newer note stays.
        _ownActivations.Remove((node, action), note => note.Id == noteId);
    }

    /// <summary>Whether an activation event matches a note this instance made under that action.</summary>
    public bool IsOwnActivation(string workspace, string uuid, string path, string action)
    {
        // The loop reads a snapshot, so notes added or withdrawn meanwhile do not disturb it.
        // Action and workspace must match exactly. The first note that fits wins.
        foreach ((var key, ActivationNote note) in _ownActivations.Snapshot())
        {
            if (!string.Equals(key.Action, action, StringComparison.Ordinal) || !string.Equals(key.Node.Workspace, workspace, StringComparison.Ordinal))
            {
                continue;
            }

            // The uuid matches regardless of case, and whether the note covers descendants does
            // not matter here.
            if (string.Equals(key.Node.Uuid, uuid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // For descendants, the path must match up to a "/" boundary. With a note for "/a", the
            // path "/a/b" matches and "/ab" does not. An empty path on either side never matches,
            // and the path itself is not matched here; only the uuid test above covers it.
            if (note.Below && !string.IsNullOrEmpty(path) && note.Path.Length > 0
                && path.StartsWith(note.Path.TrimEnd('/') + "/", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One own activation's note: its path, whether it covers descendants, and its id.</summary>
    internal sealed record ActivationNote(string Path, bool Below, Guid Id);
}
