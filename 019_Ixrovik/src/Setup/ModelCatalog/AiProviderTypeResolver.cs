using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Resolves the correct IAiProviderType implementation for a given provider configuration.
    /// </summary>
    public class AiProviderTypeResolver
    {
        /// <summary>
        /// The sequence is kept as given, so a lazy sequence is enumerated afresh on every Resolve
        /// and HasProviderType call.
        /// </summary>
        private readonly IEnumerable<IAiProviderType> _providerTypes;

        public AiProviderTypeResolver(IEnumerable<IAiProviderType> providerTypes)
        {
            _providerTypes = providerTypes ?? throw new ArgumentNullException(nameof(providerTypes));
        }

        /// <summary>
        /// Resolves the appropriate provider type handler for a given provider configuration.
        /// </summary>
        /// <param name="provider">The provider configuration</param>
        /// <returns>The appropriate provider type handler</returns>
        /// <exception cref="ArgumentNullException">Thrown when provider is null</exception>
        /// <exception cref="InvalidOperationException">Thrown when no suitable provider type is found</exception>
        public IAiProviderType Resolve(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            // First, try to find an exact match for the provider type
            var exactMatch = _providerTypes.FirstOrDefault(p => p.CanHandle(provider));

            // exactMatch is the first handler, in sequence order, whose CanHandle accepts. If
            // several accept, registration order decides and later ones are never asked.
            if (exactMatch != null)
            {
                return exactMatch;
            }

            // If no provider type can handle this provider, throw with a helpful message
            throw new InvalidOperationException(
                $"No provider type found for provider type '{provider.ProviderType}' with base URL '{provider.BaseUrl}'");
        }

        /// <summary>
        /// Checks if any provider type can handle the given provider.
        /// </summary>
        public bool HasProviderType(AiProviderConfig provider)
        {
            // There is no null check here: null is passed to each CanHandle, and the Anthropic and
            // Novita handlers return false for it.
            return _providerTypes.Any(p => p.CanHandle(provider));
        }
    }
}
