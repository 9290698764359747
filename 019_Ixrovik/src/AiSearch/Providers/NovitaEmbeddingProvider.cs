using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Search;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Embedding provider for Novita AI.
    /// Novita offers OpenAI-compatible embedding endpoints, so this provider is
    /// built on GenericEmbeddingClient which handles OpenAI-compatible response parsing.
    /// </summary>
    public class NovitaEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Uses the locator's ITraceLog when one is available and DefaultTraceLog otherwise,
        /// including when the locator has no service provider.
        /// </summary>
        public NovitaEmbeddingProvider()
        {
            _traceLog = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<ITraceLog>() ?? new DefaultTraceLog();
        }

        public NovitaEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = traceLog ?? new DefaultTraceLog();
        }

        /// <summary>
        /// The factory matches this against the Provider Type field, ignoring case and surrounding
        /// spaces, so "Novita" also selects it.
        /// </summary>
        public string ProviderId => "novita";

        /// <summary>
        /// Returns false for every endpoint item, so the batch API is never used.
        /// </summary>
        public bool SupportsBatchApi(Sitecore.Data.Items.Item endpointItem) => false;

        public IEmbeddingClient CreateClient(Sitecore.Data.Items.Item endpointItem)
        {
            return new GenericEmbeddingClient(endpointItem, _traceLog);
        }
    }
}
