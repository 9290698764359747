using System;
using Sitecore.Data.Items;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// OpenAI embedding provider implementation.
    /// Uses the standard OpenAI API for embedding generation.
    ///
    /// API Documentation: https://platform.openai.com/docs/api-reference/embeddings
    /// </summary>
    public class OpenAiEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;

        public OpenAiEmbeddingProvider()
        {
            // This falls back to DefaultTraceLog when no service provider exists or no ITraceLog
            // is registered.
            _traceLog = Sitecore.DependencyInjection.ServiceLocator.ServiceProvider?.GetService(typeof(ITraceLog)) as ITraceLog ?? new DefaultTraceLog();
        }

        public OpenAiEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = traceLog ?? new DefaultTraceLog();
        }

        public string ProviderId => "openai";

        /// <summary>
        /// Only the item's "API Base Url" field is read. A base URL supplied by the secret resolver
        /// does not affect this answer.
        /// </summary>
        public bool SupportsBatchApi(Item endpointItem)
        {
            if (endpointItem == null) return false;
            var baseUrl = endpointItem["API Base Url"]?.Trim();
            // If base URL is empty, it implies api.openai.com
            if (string.IsNullOrEmpty(baseUrl)) return true;
            // Otherwise check if it's openai specific
            return baseUrl.IndexOf("api.openai.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public IEmbeddingClient CreateClient(Item endpointItem)
        {
            return new OpenAiEmbeddingClient(endpointItem, _traceLog);
        }
    }
}
