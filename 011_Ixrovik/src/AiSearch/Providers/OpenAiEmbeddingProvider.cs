using Ixrovik.Content;
using Ixrovik.Settings;

namespace Ixrovik.AiSearch.Providers
{
    /// <inheritdoc />
    public class OpenAiEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// Creates a provider using an ambient module trace log when available.
        /// </summary>
        public OpenAiEmbeddingProvider()
        {
            _traceLog = TraceLogAccess.Resolve(null);
        }

        /// <summary>
        /// Creates a provider that logs through the supplied module trace log.
        /// </summary>
        public OpenAiEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = TraceLogAccess.Resolve(traceLog);
        }

        /// <inheritdoc />
        public string ProviderId => "openai";

        /// <inheritdoc />
        public bool SupportsBatchApi(AiProviderConfig endpoint)
        {
            // A null config is reported as not supporting batches rather than throwing.
            if (endpoint == null)
                return false;
            // A missing or blank base URL means the default public endpoint, which supports
            // batches; any other host supports them only if it contains "api.openai.com", ignoring
            // case.
            var baseUrl = endpoint.ApiBaseUrl?.Trim();
            if (string.IsNullOrEmpty(baseUrl))
                return true;
            return baseUrl.IndexOf("api.openai.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <inheritdoc />
        public IEmbeddingClient CreateClient(AiProviderConfig endpoint)
        {
            return new OpenAiEmbeddingClient(endpoint, _traceLog);
        }
    }
}
