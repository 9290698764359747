using Ixrovik.Content.Contracts;
using Ixrovik.Integrations.Kit.Connectors;
using Ixrovik.Magnolia.Contracts;
using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Changes;

internal sealed class MagnoliaChangeFollowing
{
    private readonly MagnoliaMount _mount;
    private readonly AnnouncedChanges<(string Node, long Ordinal, bool Activation)> _announced;

    public MagnoliaChangeFollowing(MagnoliaMount mount)
    {
        _mount = mount ?? throw new ArgumentNullException(nameof(mount));
        _announced = new(mount.Time);
        Recordings = new(mount.Time);
    }

    /// <summary>
    /// What this follower has noted of the recordings it folded, so a later recording
    /// can still be recognized as the connector's own.
    /// </summary>
    public MagnoliaRecordings Recordings { get; }

    /// <summary>
    /// Forgets cached views for every change, announced or not, and returns how many changes were
    /// announced. A change with no identity still drops its structural views.
    /// </summary>
    public int Follow(IReadOnlyList<MagnoliaItemChange> changes, bool announce)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var announced = 0;
        foreach (var change in changes)
        {
            var id = IdOf(change.Node);
            var reads = _mount.Reads;
            if (id is { } item)
            {
                // Both the subtree and the node views are dropped, because a change can alter
                // either.
                reads.ForgetSubtrees([item]);
                reads.ForgetNodes([item]);
            }
            if (change.Structural)
                reads.ForgetWorkspaceRoot(change.Node.Workspace);
            if (change.Structural && !string.IsNullOrEmpty(change.Entry.Path))
                reads.ForgetPlaces(change.Node.Workspace, [change.Entry.Path]);

            // A change is not announced when it has no identity, is marked own, or is an echo of
            // this connector's write path. Its cached views are still forgotten above.
            if (!announce || id is not { } announcedId || change.Own || IsEcho(change.Entry))
                continue;
            // A change is announced once; every later sighting of it is silence.
            if (_announced.TryAnnounce((change.Node.ToString(), change.Ordinal, change.Activation)))
            {
                _mount.Changes.Notify(ChangeNotice.Outside(_mount.StoreId, announcedId, KindOf(change.Action), _mount.Changes.BackendId));
                announced++;
            }
        }
        return announced;
    }

    /// <summary>
    /// Whether Magnolia's change for this entry was one this connector's write path made
    /// itself: an own write, an own deletion or an own activation.
    /// </summary>
    public bool IsEcho(ChangeEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A deletion or activation is an echo only when its action matches. Any entry can still
        // match a plain own write.
        return _mount.WritePath.IsOwn(entry.Workspace, entry.Uuid, entry.Ord)
            || entry.Action == "deleted" && _mount.WritePath.IsOwnDeletion(entry.Workspace, entry.Uuid, entry.Ord)
            || entry.Action is "published" or "unpublished" && _mount.WritePath.IsOwnActivation(entry.Workspace, entry.Uuid, entry.Path, entry.Action);
    }

    /// <summary>
    /// The identity of a changed node: the one already bound, or else the one proposed
    /// from its address; none while the node is conflicting.
    /// </summary>
    public Guid? IdOf(NodeAddress node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (_mount.Identities.IsConflicting(node))
            return null;
        // A node that is already bound keeps its bound identity. Otherwise the identity proposed
        // from its address is used, even before binding.
        return _mount.Identities.Known(node) ?? MagnoliaItemIds.Proposed(node);
    }

    /// <summary>
    /// Actions with no mapping, "saved" among them, announce as a plain change.
    /// </summary>
    internal static ContentChangeKind KindOf(string action) => action switch
    {
        "created" => ContentChangeKind.Created,
        "deleted" => ContentChangeKind.Deleted,
        "moved" => ContentChangeKind.Moved,
        "renamed" => ContentChangeKind.Renamed,
        "published" => ContentChangeKind.Published,
        "unpublished" => ContentChangeKind.Unpublished,
        _ => ContentChangeKind.Saved,
    };
}
