namespace Ixrovik.Operations;

/// <summary>Where a judged history step places one component: its id, the slot key and the
/// position in that slot.</summary>
public sealed class CompositionPlacementVerdict
{
    public CompositionPlacementVerdict(string id, string slot, int position)
    {
        Id = id;
        Slot = slot;
        Position = position;
    }

    public string Id { get; }
    public string Slot { get; }
    public int Position { get; }
}
