/*
 * Copies the identity fields of an item descriptor into a current-item reference and tags it with
 * coordinate version 1; descriptors that are not qualified yield null.
 */
using Ixrovik.Operations;

namespace Ixrovik.Models;

[PreserveNames]
public sealed class AgentCurrentItemRef : ItemDescriptor
{
    public AgentCurrentItemRef()
    {
        // FromDescriptor overwrites this default with the descriptor's own version.
        Version = -1;
    }

    /// <summary>Schema tag of the item coordinates.</summary>
    public int CoordinateVersion { get; set; }

    /// <summary>Translates only the qualified identity from a descriptor.</summary>
    public static AgentCurrentItemRef FromDescriptor(ItemDescriptor item)
    {
        // Callers must handle a null result here.
        if (!Agents.AgentContextCoordinates.IsQualified(item))
            return null;

        return new AgentCurrentItemRef
        {
            CoordinateVersion = 1,
            Database = item.Database,
            Id = item.Id,
            Language = item.Language,
            Version = item.Version,
            Name = item.Name,
            Path = item.Path
        };
    }
}
