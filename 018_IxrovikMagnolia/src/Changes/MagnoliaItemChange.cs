using Ixrovik.Magnolia.Protocol;
using Ixrovik.Magnolia.Protocol.Answers;

namespace Ixrovik.Magnolia.Changes;

/// <summary>
/// One change to an item, the entry that named it to us, and what happened to the earlier
/// entries that named the same item.
/// </summary>
/// <param name="Node">The node the change happened to.</param>
/// <param name="Entry">The entry that named the change — the newest one that named this item.</param>
/// <param name="Folded">How many earlier entries named this item too, and were folded into this one.</param>
/// <param name="Own">True when the change is the client's own work rather than somebody else's; the provider teaches
/// it to its correlator and reports nothing for it.</param>
internal sealed record MagnoliaItemChange(NodeAddress Node, ChangeEntry Entry, int Folded, bool Own = false)
{
    /// <summary>What happened.</summary>
    public string Action => Entry.Action;

    /// <summary>The ordinal the item has from this change — the one the provider's inbound change carries.</summary>
    public long Ordinal => Entry.Ord;

    /// <summary>True when a structural change is what the item carries now.</summary>
    public bool Structural => Action is ChangeActions.Created or ChangeActions.Deleted or ChangeActions.Moved or ChangeActions.Renamed;

    /// <summary>True when an activation change is what the item carries now.</summary>
    public bool Activation => Action is ChangeActions.Published or ChangeActions.Unpublished;
}
