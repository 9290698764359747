using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Ixrovik.Search;
using Sitecore.DependencyInjection;

namespace Ixrovik.AiSearch.Providers
{
    /// <summary>
    /// Factory for creating embedding clients based on the configured embeddings provider.
    /// Selects the provider from the item's "Provider Type" field and falls back to the generic provider.
    /// </summary>
    public class EmbeddingProviderFactory : IEmbeddingProviderFactory
    {
        private readonly IEnumerable<IEmbeddingProvider> _providers;
        private readonly IEmbeddingProvider _fallbackProvider;
        private readonly ITraceLog _traceLog;

        /// <summary>
        /// The fallback is the provider with ID "generic", or else the first one registered.
        /// Because the constructor throws when none is registered, GetProvider never returns null.
        /// </summary>
        public EmbeddingProviderFactory(IEnumerable<IEmbeddingProvider> providers, ITraceLog traceLog)
        {
            _providers = providers ?? throw new ArgumentNullException(nameof(providers));
            // A null trace log is replaced by DefaultTraceLog instead of throwing.
            _traceLog = traceLog ?? new DefaultTraceLog();
            _fallbackProvider = providers.FirstOrDefault(p => p.ProviderId == "generic")
                ?? providers.FirstOrDefault();

            if (_fallbackProvider == null)
            {
                throw new InvalidOperationException("No embedding providers registered. At least one IEmbeddingProvider must be registered.");
            }
            
            _traceLog.Info<EmbeddingProviderFactory>($"Initialized with {providers.Count()} providers. Fallback: {_fallbackProvider.ProviderId}");
        }

        /// <summary>
        /// Creates an embedding client for the specified endpoint item.
        /// </summary>
        /// <param name="endpointItem">The embeddings provider item.</param>
        /// <returns>An embedding client configured for the appropriate provider.</returns>
        public IEmbeddingClient CreateClient(Sitecore.Data.Items.Item endpointItem)
        {
            var provider = GetProvider(endpointItem);
            return provider.CreateClient(endpointItem);
        }

        /// <summary>
        /// Gets the appropriate embedding provider for the given endpoint configuration.
        /// </summary>
        /// <param name="endpointItem">The embeddings provider item.</param>
        /// <returns>The matching IEmbeddingProvider.</returns>
        public IEmbeddingProvider GetProvider(Sitecore.Data.Items.Item endpointItem)
        {
            if (endpointItem == null) throw new ArgumentNullException(nameof(endpointItem));

            // The field is lowercased and trimmed, and matching against ProviderId ignores case.
            var catalogProvider = endpointItem["Provider Type"]?.ToLowerInvariant()?.Trim();

            if (string.IsNullOrEmpty(catalogProvider))
            {
                // An empty or missing Provider Type prefers a provider with ID "openai" and uses
                // the fallback if none is registered.
                return _providers.FirstOrDefault(p => p.ProviderId == "openai") ?? _fallbackProvider;
            }

            // An unrecognized type silently uses the fallback provider.
            return _providers.FirstOrDefault(p => string.Equals(p.ProviderId, catalogProvider, StringComparison.OrdinalIgnoreCase))
                ?? _fallbackProvider;
        }
    }
}
