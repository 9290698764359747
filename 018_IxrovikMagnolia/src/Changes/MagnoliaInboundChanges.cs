using System.Text.Json;
using Ixrovik.Content.Contracts;
using Ixrovik.Extensions.Changes;
using Ixrovik.Integrations.Kit;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;
using Ixrovik.Magnolia.Writes;

namespace Ixrovik.Magnolia.Changes;

/// <summary>
/// The inside changes half: the client's own delivery, decoded into the kind's common change shape,
/// and the client's own review watching into the mount's log. Both are a transport concern
/// (<see cref="IInboundChangeExtension"/>); neither knows what runs behind the mount.
/// </summary>
internal sealed class MagnoliaInboundChanges : IInboundChangeExtension, IContentExtension
{
    /// <summary>The client's own vocabulary for the items it version-tracks — what every change this kind reports says.</summary>
    public const string NodeKind = "node";

    private readonly MagnoliaMount _mount;

    /// <summary>Creates the inbound changes half over a mount.</summary>
    /// <param name="mount">The mount the changes belong to.</param>
    public MagnoliaInboundChanges(MagnoliaMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
    }

    /// <summary>The members a Magnolia change receiver's event uses — the envelope counts a delivery's misfit fields against them.</summary>
    public static IReadOnlySet<string> EventMembers { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "seq", "ord", "ws", "uuid", "path", "owned", "action", "source", "user", "at",
    };

    /// <summary>Validates a delivery into the common change shape, without persistence.</summary>
    /// <param name="delivery">The delivery to validate.</param>
    /// <returns>The validated change or its terminal refusal.</returns>
    public InboundParse Parse(InboundDelivery delivery) =>
        InboundEventEnvelope.Parse(delivery, EventMembers, (_, value) => InboundEventEnvelope.IsScalar(value), Entry, Changes);

    /// <summary>Translates a batch of delivered entries into common inbound changes.</summary>
    /// <param name="delivered">The accepted entries in delivery order.</param>
    /// <returns>The changes to commit.</returns>
    private IReadOnlyList<InboundChange> Changes(IReadOnlyList<ChangeEntry> delivered)
    {
        // Delivery order is the webhook's, and a batch delivered late can hold an older entry than one already accepted.
        // The inbound commit keeps one entry per item and lets a newer revision replace it, so the changes go out in the
        // order they happened — and only after the commit: that is where a delivered item first learns its revision, and
        // the processor resolves an item it is not yet following from its store over the answer this delivery returns.
        var ordered = delivered.ToList();
        // Entries are put in sequence order before folding, so the newest entry for an item wins
        // and a late batch's older entry cannot replace a newer one already delivered in the same
        // batch.
        ordered.Sort((a, b) => a.Seq.CompareTo(b.Seq));
        // Folding keeps one change per item; the mount's echo test and recordings decide which
        // windows were this service's own edits, and those are dropped here rather than reported.
        return MagnoliaChangeEntries.Fold(ordered, _mount.Following.IsEcho, _mount.Following.Recordings)
            .Where(change => !change.Own)
            .Select(Change)
            .ToArray();
    }

    /// <summary>Asks the mount's log to follow the changes the client's own review reported.</summary>
    /// <param name="changes">Changes the client's own review reported.</param>
    /// <param name="announce">True when every change can ride on one processor wake-up.</param>
    /// <param name="cancellationToken">The caller's token.</param>
    /// <returns>A completed task when the watcher recorded the changes.</returns>
    public Task FollowAsync(IReadOnlyList<InboundChange> changes, bool announce, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var follow = new List<MagnoliaItemChange>();
        foreach (var change in changes)
        {
            // Only nodes of this store and this kind are followed; a change for another store,
            // another kind or an id that is not a node address is skipped without error.
            if (!string.Equals(change.StoreId, _mount.StoreId, StringComparison.Ordinal) ||
                change.ResourceKind != NodeKind ||
                !NodeAddress.TryParse(change.NativeId, out var node))
                continue;
            // The watcher forgets an echo once it has been named; the processor names the same revision again after
            // this returns, and an echo it no longer recorded has to be a change.
            follow.Add(new MagnoliaItemChange(node,
                new ChangeEntry(0, change.Revision?.Ordinal ?? 0, node.Workspace, node.Uuid, "", ActionOf(change.Kind), null, change.NativeActor, null),
                0,
                Own: false));
        }
        // Following is recorded without its own wake and the follower is woken once afterwards, so
        // a whole batch shares one wake-up however many changes it holds.
        _mount.Following.Follow(follow, announce: false);
        _mount.WakeFollower();
        return Task.CompletedTask;
    }

    /// <summary>Translates one folded log entry into the common change shape.</summary>
    /// <param name="change">The folded log entry.</param>
    /// <returns>The common inbound change.</returns>
    private InboundChange Change(MagnoliaItemChange change)
    {
        // Sequence, path and source are not carried into the common change; only ordinal, action,
        // user and time are read from the entry.
        var entry = change.Entry;
        // Magnolia's own format ("yyyy-MM-ddTHH:mm:ss.fffZ"); a client's own clock rides along unread when it has none —
        // the extension records the delivery's time when it needs one.
        var at = DateTimeOffset.TryParse(entry.At, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToUniversalTime()
            : (DateTimeOffset?)null;
        // The exact duplicate gate over the notification's own facts: a normal/HTTP Magnolia instance keeps no webhook
        // outbox, so one write can arrive more than once and each copy is the same entry — same node, workspace and
        // revision, same action. Any of those differing is a distinguishable delivery and stays its own event.
        return new InboundChange(_mount.StoreId, NodeKind, change.Node.ToString(), ItemIdOf(change.Node), KindOf(entry.Action),
            MagnoliaRevisions.Of(entry.Ord), entry.User, at,
            "mg:" + change.Node + ":" + entry.Ord.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + entry.Action);
    }

    /// <summary>The item's id on this store — the one this mount proposed and one its following answers.</summary>
    /// <param name="node">The item's path on the store.</param>
    /// <returns>The item's id on this store.</returns>
    internal Guid ItemIdOf(NodeAddress node) => _mount.Following.IdOf(node) ?? MagnoliaItemIds.Proposed(node);

    /// <summary>Validates one delivered entry into the common shape, refusing anything it could not stand behind.</summary>
    /// <param name="e">The delivered entry object.</param>
    /// <returns>The typed answer entry or a terminal refusal with its reason.</returns>
    private (ChangeEntry? Entry, InboundRefusal? Refusal, string? Reason) Entry(JsonElement e)
    {
        // A sequence must be a whole number of at least 1, since entries are ordered by it; a
        // zero, negative, fractional or missing sequence refuses the entry.
        if (!e.TryGetProperty("seq", out var sequence) || !sequence.TryGetInt64(out var seq) || seq < 1)
            return (null, InboundRefusal.Malformed, "no sequence");
        // An ordinal may be zero but not negative; it becomes the change's revision and part of
        // its duplicate key.
        if (!e.TryGetProperty("ord", out var ordinal) || !ordinal.TryGetInt64(out var ord) || ord < 0)
            return (null, InboundRefusal.Malformed, "no ordinal");
        var workspace = InboundEventEnvelope.Text(e, "ws");
        var uuid = InboundEventEnvelope.Text(e, "uuid");
        var action = InboundEventEnvelope.Text(e, "action");
        // The workspace must be one the mount's schema allows and the uuid must parse as a Guid;
        // the uuid is then rewritten in "D" form, so the same id spelled differently yields one
        // key.
        if (workspace == null || !_mount.Schema.Allows(workspace) || !Guid.TryParse(uuid, out var id))
            return (null, InboundRefusal.NotThisStore, "no node of this store");
        if (action == null || !ChangeActions.All.Contains(action))
            return (null, InboundRefusal.Malformed, "an unknown action");
        // Only a JSON true marks an entry as owned; a missing flag, false, a string or a number
        // all read as not owned.
        var owned = e.TryGetProperty("owned", out var flag) && flag.ValueKind == JsonValueKind.True;
        return (new ChangeEntry(seq, ord, workspace, id.ToString("D"), InboundEventEnvelope.Text(e, "path") ?? "",
                action, InboundEventEnvelope.Text(e, "source"), InboundEventEnvelope.Text(e, "user"),
                InboundEventEnvelope.Text(e, "at"), owned),
            Refusal: null, Reason: null);
    }

    /// <summary>The common kind an accepted action means; one the shape has no noun for is a save.</summary>
    /// <param name="action">The accepted action.</param>
    /// <returns>The common change kind.</returns>
    internal static InboundChangeKind KindOf(string action) => action switch
    {
        "created" => InboundChangeKind.Created,
        "deleted" => InboundChangeKind.Deleted,
        "published" => InboundChangeKind.Published,
        "unpublished" => InboundChangeKind.Unpublished,
        _ => InboundChangeKind.Saved,
    };

    /// <summary>The action named for a common kind the repeat gate remembers.</summary>
    /// <param name="kind">The remembered common change kind.</param>
    /// <returns>The Magnolia action named by the common kind.</returns>
    private static string ActionOf(InboundChangeKind kind) =>
        kind == InboundChangeKind.Created ? "created" :
        kind == InboundChangeKind.Deleted ? "deleted" :
        kind == InboundChangeKind.Published ? "published" :
        kind == InboundChangeKind.Unpublished ? "unpublished" : "saved";
}
