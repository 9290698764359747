/*
 * Reports the outcome of an activation attempt for one generation: a success flag, a message, and
 * the item and request counts that go with it.
 */
namespace Ixrovik.Search
{
    public class GenerationActivationResult
    {
        public bool Success { get; set; }
        public int GenerationId { get; set; }
        public int IndexedItemCount { get; set; }
        public int PendingRequests { get; set; }
        public int ProcessingRequests { get; set; }
        public int FailedRequests { get; set; }
        public string Message { get; set; }
    }
}
