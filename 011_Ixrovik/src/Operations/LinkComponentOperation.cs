/*
 * Component insert operation that also carries the linked component item, a component id and a
 * page revision.
 */
using Ixrovik.Content.Contracts;

namespace Ixrovik.Operations;

public class LinkComponentOperation : ComponentInsertOperation
{
    public ItemDescriptor LinkedComponentItem { get; set; }

    public string ComponentId { get; set; }

    public string PageRevision { get; set; }
}
