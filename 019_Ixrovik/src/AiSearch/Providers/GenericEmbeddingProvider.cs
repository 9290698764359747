/*
 * Embedding provider with ProviderId "generic". It never reports Batch API support and builds a
 * GenericEmbeddingClient for each request. EmbeddingProviderFactory picks it by that id as the
 * fallback when no other provider matches.
 */
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Search;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Embedding provider for generic OpenAI-compatible APIs.
    /// Handles providers that don't support the OpenAI Batch API.
    /// </summary>
    public class GenericEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;

        public GenericEmbeddingProvider()
        {
            // The null-conditional keeps this constructor usable when the service locator has no
            // provider. A DefaultTraceLog is used whenever no ITraceLog can be resolved.
            _traceLog = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<ITraceLog>() ?? new DefaultTraceLog();
        }

        public GenericEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = traceLog ?? new DefaultTraceLog();
        }

        public string ProviderId => "generic";

        /// <summary>
        /// Returns false whatever endpoint item is passed.
        /// </summary>
        public bool SupportsBatchApi(Sitecore.Data.Items.Item endpointItem) => false;

        public IEmbeddingClient CreateClient(Sitecore.Data.Items.Item endpointItem)
        {
            // Each call builds a new client from the endpoint item, and the caller is responsible
            // for disposing it.
            return new GenericEmbeddingClient(endpointItem, _traceLog);
        }
    }
}
