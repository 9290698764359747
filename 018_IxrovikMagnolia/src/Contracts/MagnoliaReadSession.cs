using System.Collections.Concurrent;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Contracts;

/// <summary>
/// What reads learned about Magnolia, by id and by place, together with an ordered memory of
/// what was removed since, so that an answer read before a removal is not believed after it.
/// </summary>
internal sealed class MagnoliaReadSession
{
    /// <summary>How many removals are remembered. When the memory is spent the floor moves up and
    /// says of every older answer that it must not be believed.</summary>
    public const int ForgetMemory = 256;

    private readonly object _forgetting = new();
    private readonly Queue<Forgotten> _forgets = new();
    private long _epoch;
    private long _floor;

    public ConcurrentDictionary<Guid, MagnoliaNode> Nodes { get; } = new();

    public ConcurrentDictionary<string, Guid> Places { get; } = new(StringComparer.Ordinal);

    public ConcurrentDictionary<string, byte> MissingPlaces { get; } = new(StringComparer.Ordinal);

    public ConcurrentDictionary<Guid, byte> Missing { get; } = new();

    public ConcurrentDictionary<string, NodeRecord> Roots { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The session's notion of now. A deletion names the moment it landed, and an answer taken
    /// from the wire before that moment was asked before it happened — so a read takes this
    /// number before it sends and afterwards asks whether anything it was named by was removed
    /// since.
    /// </summary>
    public long Epoch
    {
        get { lock (_forgetting) { return _epoch; } }
    }

    public MagnoliaNode? Find(Guid id)
    {
        return Nodes.TryGetValue(id, out MagnoliaNode? node) ? node : null;
    }

    /// <summary>An answer lands: the node replaces what was kept for it and any marker that said
    /// it was absent, and the place index points at the node that answered there last.</summary>
    public MagnoliaNode Put(MagnoliaNode node)
    {
        // An absence marker is dropped first so the id is never both kept and marked absent.
        Missing.TryRemove(node.Id, out _);
        Nodes[node.Id] = node;
        Places[PlaceKey(node.Workspace, node.Path)] = node.Id;
        MissingPlaces.TryRemove(PlaceKey(node.Workspace, node.Path), out _);
        return node;
    }

    /// <summary>Drops each node, the place it was kept at, every place that points at it and its
    /// absence markers, and remembers each removal.</summary>
    public void Forget(IReadOnlyCollection<Guid> ids)
    {
        foreach (Guid id in ids)
        {
            Missing.TryRemove(id, out _);
            string? place = null;
            if (Nodes.TryRemove(id, out MagnoliaNode? removed))
            {
                place = PlaceKey(removed.Workspace, removed.Path);
                Places.TryRemove(place, out _);
                MissingPlaces.TryRemove(place, out _);
            }

            // Other places may still point at this id from earlier answers at paths it has since
            // left, so every one of them is dropped, not only its current place.
            foreach (string key in Places.Where(pair => pair.Value == id).Select(pair => pair.Key).ToArray())
            {
                Places.TryRemove(key, out _);
            }

            // A removal is noted even when nothing was kept for the id, so a read already in
            // flight for it is still refused.
            Note(new Forgotten(0, Id: id, Place: place, Below: null, Root: null, Absences: false));
        }
    }

    /// <summary>Drops every node below a place and the absence markers there, and remembers the
    /// subtree as removed.</summary>
    public void ForgetBelow(string workspace, string path)
    {
        string prefix = PlaceKey(workspace, path == "/" ? "" : path) + "/";
        Forget(Nodes.Values.Where(node => PlaceKey(node.Workspace, node.Path).StartsWith(prefix, StringComparison.Ordinal)).Select(node => node.Id).ToArray());
        foreach (string key in MissingPlaces.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
        {
            MissingPlaces.TryRemove(key, out _);
        }

        // The subtree is noted on top of the single removals, so a place below it that was never
        // kept is still reached.
        Note(new Forgotten(0, Id: null, Place: null, Below: prefix, Root: null, Absences: false));
    }

    /// <summary>Drops the absence marker at a place, and remembers the place as removed.</summary>
    public void ForgetPlace(string workspace, string path)
    {
        string key = PlaceKey(workspace, path);
        MissingPlaces.TryRemove(key, out _);
        Note(new Forgotten(0, Id: null, Place: key, Below: null, Root: null, Absences: false));
    }

    public void ForgetRoot(string workspace)
    {
        Roots.TryRemove(workspace, out _);
        Note(new Forgotten(0, Id: null, Place: null, Below: null, Root: workspace, Absences: false));
    }

    /// <summary>Drops every absence marker, and remembers that absences were removed.</summary>
    public void ForgetAbsences()
    {
        Missing.Clear();
        MissingPlaces.Clear();
        Note(new Forgotten(0, Id: null, Place: null, Below: null, Root: null, Absences: true));
    }

    private void Note(Forgotten forget)
    {
        lock (_forgetting)
        {
            // Epochs only rise and each removal takes the next one, so an epoch read before
            // sending is strictly below any removal that lands afterwards.
            _forgets.Enqueue(forget with { Epoch = ++_epoch });
            // With 256 kept, the 257th removal drops the oldest; the floor becomes its epoch, so a
            // read taken before it can no longer be checked and counts as overtaken.
            while (_forgets.Count > ForgetMemory)
            {
                _floor = _forgets.Dequeue().Epoch;
            }
        }
    }

    /// <summary>True once a deletion after <paramref name="epoch"/> reaches what it named.</summary>
    public bool ForgottenSince(long epoch, Guid? id = null, string? place = null, string? root = null, bool absence = false)
    {
        lock (_forgetting)
        {
            // Nothing was removed since this epoch was taken, so the answer stands whatever it
            // names.
            if (epoch >= _epoch)
            {
                return false;
            }

            // The removals that could speak for this read are no longer kept, so it is assumed to
            // be overtaken rather than believed.
            if (epoch < _floor)
            {
                return true;
            }

            foreach (Forgotten forget in _forgets)
            {
                if (forget.Epoch <= epoch)
                {
                    continue;
                }

                if (absence && forget.Absences)
                {
                    return true;
                }

                if (id is Guid left && forget.Id == left)
                {
                    return true;
                }

                // A subtree removal reaches a place when the place's key starts with the removed
                // prefix, which ends in "/" so "website:/a" does not match "website:/ab".
                if (place is not null && (forget.Place == place || forget.Below is { } below && place.StartsWith(below, StringComparison.Ordinal)))
                {
                    return true;
                }

                // Dropping everything below the workspace's top counts as removing its root as
                // well.
                if (root is not null && (forget.Root == root || forget.Below == PlaceKey(root, "") + "/"))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public MagnoliaNode? AtPlace(string workspace, string path)
    {
        return Places.TryGetValue(PlaceKey(workspace, path), out Guid id) ? Find(id) : null;
    }

    /// <summary>
    /// Keys are "workspace:path", for example "dam:/a/b", and compared ordinally.
    /// </summary>
    public static string PlaceKey(string workspace, string path) => workspace + ":" + path;

    /// <summary>One removal: what was dropped, and the moment that it landed in the session's
    /// own order.</summary>
    private sealed record Forgotten(long Epoch, Guid? Id, string? Place, string? Below, string? Root, bool Absences);
}
