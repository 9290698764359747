using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Search;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Embedding provider for OpenRouter.
    /// OpenRouter offers an OpenAI-compatible endpoint, so this provider uses GenericEmbeddingClient.
    /// </summary>
    public class OpenRouterEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Uses the locator's ITraceLog when one is available and DefaultTraceLog otherwise,
        /// including when the locator has no service provider.
        /// </summary>
        public OpenRouterEmbeddingProvider()
        {
            _traceLog = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService<ITraceLog>() ?? new DefaultTraceLog();
        }

        public OpenRouterEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = traceLog ?? new DefaultTraceLog();
        }

        /// <summary>
        /// The factory matches this against the Provider Type field, ignoring case and surrounding
        /// spaces, so "OpenRouter" also selects it.
        /// </summary>
        public string ProviderId => "openrouter";

        /// <summary>
        /// Returns false for every endpoint item.
        /// </summary>
        public bool SupportsBatchApi(Sitecore.Data.Items.Item endpointItem) => false;

        public IEmbeddingClient CreateClient(Sitecore.Data.Items.Item endpointItem)
        {
            // OpenRouter is OpenAI-compatible, so the generic client works fine.
            return new GenericEmbeddingClient(endpointItem, _traceLog);
        }
    }
}
