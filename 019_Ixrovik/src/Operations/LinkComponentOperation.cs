/*
 * Component insertion that also records a linked component item and id.
 */
namespace Ixrovik.Operations
{
    public class LinkComponentOperation : ComponentInsertOperation
    {
        public ItemDescriptor LinkedComponentItem { get; set; }

        public string ComponentId { get; set; }

    }
}
