namespace Ixrovik.Integrations.Kit.Connectors;

/// <summary>
/// The revision ordinal each reader last saw of each item, so a later check can tell whether the item moved on since
/// the reader was shown it. Bounded: past <see cref="Capacity"/> entries the oldest noted is let go.
/// </summary>
public sealed class SeenRevisions
{
    private readonly object _gate = new();
    private readonly Dictionary<(string Reader, Guid Item), LinkedListNode<((string Reader, Guid Item) Key, long Ordinal)>> _seen = new();
    private readonly LinkedList<((string Reader, Guid Item) Key, long Ordinal)> _order = new();

    /// <param name="capacity">The most entries held.</param>
    public SeenRevisions(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        Capacity = capacity;
    }

    public int Capacity { get; }

    /// <summary>Notes that <paramref name="reader"/> saw <paramref name="item"/> at <paramref name="ordinal"/>; the newest note wins.</summary>
    public void Note(MountReader reader, Guid item, long ordinal)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var key = (reader.Key, item);
        lock (_gate)
        {
            if (_seen.Remove(key, out var held)) _order.Remove(held);
            _seen[key] = _order.AddLast((key, ordinal));
            // The oldest note leaves first once the bound is passed.
            while (_seen.Count > Capacity)
            {
                _seen.Remove(_order.First!.Value.Key);
                _order.RemoveFirst();
            }
        }
    }

    /// <summary>The ordinal <paramref name="reader"/> last saw of <paramref name="item"/>, or null when it saw none.</summary>
    public long? Of(MountReader reader, Guid item)
    {
        ArgumentNullException.ThrowIfNull(reader);
        lock (_gate) return _seen.TryGetValue((reader.Key, item), out var held) ? held.Value.Ordinal : null;
    }

    /// <summary>Forgets what <paramref name="reader"/> saw of <paramref name="item"/>.</summary>
    public void Forget(MountReader reader, Guid item)
    {
        ArgumentNullException.ThrowIfNull(reader);
        lock (_gate)
        {
            if (_seen.Remove((reader.Key, item), out var held)) _order.Remove(held);
        }
    }

    /// <summary>Forgets everything the reader keys <paramref name="readers"/> selects saw.</summary>
    public void ForgetReaders(Func<string, bool> readers)
    {
        ArgumentNullException.ThrowIfNull(readers);
        lock (_gate)
        {
            for (var node = _order.First; node is not null;)
            {
                var next = node.Next;
                if (readers(node.Value.Key.Reader))
                {
                    _seen.Remove(node.Value.Key);
                    _order.Remove(node);
                }
                node = next;
            }
        }
    }
}
