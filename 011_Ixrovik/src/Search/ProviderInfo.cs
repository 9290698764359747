/*
 * Describes one provider: its id, whether it supports a batch API, and its endpoint and model
 * names.
 */
namespace Ixrovik.Search
{
    public class ProviderInfo
    {
        public string ProviderId { get; set; }
        public bool SupportsBatchApi { get; set; }
        public string EndpointName { get; set; }
        public string ModelItemName { get; set; }
        public string ModelName { get; set; }
    }
}
