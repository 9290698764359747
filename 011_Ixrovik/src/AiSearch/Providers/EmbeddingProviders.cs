using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixrovik.Content;
using Ixrovik.Settings;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Factory for creating embedding clients from provider configurations.
    /// Routes requests to appropriate provider implementations based on the settings provider type.
    /// </summary>
    public class EmbeddingProviderFactory : IEmbeddingProviderFactory
    {
        /// <summary>
        /// Only enumerated here, never stored as a copy; the sequence is walked again on each
        /// lookup.
        /// </summary>
        private readonly IEnumerable<IEmbeddingProvider> _providers;
        private readonly IEmbeddingProvider _fallbackProvider;
        private readonly ITraceLog _traceLog;

        public EmbeddingProviderFactory(
            IEnumerable<IEmbeddingProvider> providers,
            ITraceLog traceLog)
        {
            _providers = providers ?? throw new ArgumentNullException(nameof(providers));
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(traceLog);
            // Fallback prefers the provider with id "generic", else the first registered one; with
            // none registered construction fails instead of failing later on lookup.
            _fallbackProvider = _providers.FirstOrDefault(p => p.ProviderId == "generic") ?? _providers.FirstOrDefault();

            if (_fallbackProvider == null)
            {
                throw new InvalidOperationException("No embedding providers registered. At least one IEmbeddingProvider must be registered.");
            }

            // Count() enumerates the providers sequence once more.
            _traceLog.Info<EmbeddingProviderFactory>($"Initialized with {_providers.Count()} providers. Fallback: {_fallbackProvider.ProviderId}");
        }

        /// <summary>
        /// Create an embedding client for the specified provider configuration.
        /// </summary>
        public IEmbeddingClient CreateClient(AiProviderConfig endpoint)
        {
            var provider = GetProvider(endpoint);
            return provider.CreateClient(endpoint);
        }

        /// <summary>
        /// Get the appropriate provider implementation for the given endpoint.
        /// </summary>
        public IEmbeddingProvider GetProvider(AiProviderConfig endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            // An unmatched ProviderType uses the fallback provider.
            var catalogProvider = endpoint.ProviderType?.ToLowerInvariant()?.Trim();
            // A blank provider type prefers an "openai" provider if one is registered; otherwise
            // both branches end at the fallback, so misspelled types silently get it rather than
            // an error.
            var provider = string.IsNullOrEmpty(catalogProvider)
                ? _providers.FirstOrDefault(p => p.ProviderId == "openai") ?? _fallbackProvider
                : _providers.FirstOrDefault(p => string.Equals(p.ProviderId, catalogProvider, StringComparison.OrdinalIgnoreCase))
                  ?? _fallbackProvider;

            return provider;
        }
    }

    /// <summary>
    /// Generic OpenAI-compatible embedding provider for standard OpenAI API format.
    /// Used as fallback for providers that follow OpenAI's specification.
    /// </summary>
    
    public class GenericEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;
        
        /// <summary>
        /// Parameterless constructor resolves the trace log with null, for construction outside
        /// dependency injection.
        /// </summary>
        public GenericEmbeddingProvider()
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(null);
        }
        
        public GenericEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(traceLog);
        }

        public string ProviderId => "generic";

        /// <summary>
        /// Reports no batch API for any endpoint, so callers send items individually.
        /// </summary>
        public bool SupportsBatchApi(AiProviderConfig endpoint) => false;

        public IEmbeddingClient CreateClient(AiProviderConfig endpoint)
        {
            return new GenericEmbeddingClient(endpoint, _traceLog);
        }
    }

    /// <summary>
    /// Azure OpenAI embedding provider.
    /// </summary>
    
    public class AzureOpenAiEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;
        
        public AzureOpenAiEmbeddingProvider()
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(null);
        }
        
        public AzureOpenAiEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(traceLog);
        }

        /// <summary>
        /// Lookup matches this id after lowercase/trim normalisation of the configured provider
        /// type.
        /// </summary>
        public string ProviderId => "azure-openai";

        public bool SupportsBatchApi(AiProviderConfig endpoint) => false;

        public IEmbeddingClient CreateClient(AiProviderConfig endpoint)
        {
            // Reuse GenericEmbeddingClient - the underlying API format is compatible
            return new GenericEmbeddingClient(endpoint, _traceLog);
        }
    }

    /// <summary>
    /// OpenRouter embedding provider (OpenAI-compatible API).
    /// </summary>
    
    public class OpenRouterEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;
        
        public OpenRouterEmbeddingProvider()
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(null);
        }
        
        public OpenRouterEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(traceLog);
        }

        public string ProviderId => "openrouter";

        public bool SupportsBatchApi(AiProviderConfig endpoint) => false;

        public IEmbeddingClient CreateClient(AiProviderConfig endpoint)
        {
            // OpenRouter uses OpenAI-compatible format, reuse GenericEmbeddingClient
            return new GenericEmbeddingClient(endpoint, _traceLog);
        }
    }

    /// <summary>
    /// Novita embedding provider (OpenAI-compatible API format).
    /// </summary>
    
    public class NovitaEmbeddingProvider : IEmbeddingProvider
    {
        private readonly ITraceLog _traceLog;
        
        public NovitaEmbeddingProvider()
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(null);
        }
        
        public NovitaEmbeddingProvider(ITraceLog traceLog)
        {
            _traceLog = Ixrovik.Content.TraceLogAccess.Resolve(traceLog);
        }
        public string ProviderId => "novita";

        public bool SupportsBatchApi(AiProviderConfig endpoint) => false;

        public IEmbeddingClient CreateClient(AiProviderConfig endpoint)
        {
            // Novita uses OpenAI-compatible embedding endpoint, reuse GenericEmbeddingClient
            return new GenericEmbeddingClient(endpoint, _traceLog);
        }
    }
}
