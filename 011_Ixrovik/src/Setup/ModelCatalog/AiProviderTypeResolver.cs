using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Resolves the appropriate <see cref="IAiProviderType"/> implementation for a given provider.
    /// The first registered provider type that can handle the provider config is used.
    /// </summary>
    public class AiProviderTypeResolver
    {
        private readonly IEnumerable<IAiProviderType> _providerTypes;

        public AiProviderTypeResolver(IEnumerable<IAiProviderType> providerTypes)
        {
            _providerTypes = providerTypes ?? throw new ArgumentNullException(nameof(providerTypes));
        }

        /// <summary>
        /// Resolves the <see cref="IAiProviderType"/> implementation for the specified provider.
        /// The first provider type that can handle the provider is returned.
        /// </summary>
        /// <param name="provider">The provider to resolve.</param>
        /// <returns>The matching provider type implementation.</returns>
        /// <exception cref="ArgumentNullException">Thrown when provider is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when no matching provider type is found.</exception>
        public IAiProviderType Resolve(AiProviderConfig provider)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));

            // Order matters: the first registration whose CanHandle accepts the config wins. Two
            // types that accept the same provider string resolve to whichever was registered
            // first.
            var matchedType = _providerTypes.FirstOrDefault(p => p.CanHandle(provider));

            // The message names the provider type and base URL so the failing config can be found.
            if (matchedType == null)
            {
                throw new InvalidOperationException(
                    $"No provider type found for provider type '{provider.ProviderType}' " +
                    $"with base URL '{provider.BaseUrl}'");
            }

            return matchedType;
        }

        /// <summary>
        /// Checks whether a provider type implementation exists for the specified provider.
        /// </summary>
        public bool HasProviderType(AiProviderConfig provider)
        {
            // Unlike Resolve, a null provider is not rejected here. Each CanHandle sees the null,
            // and the types shown return false for it.
            return _providerTypes.Any(p => p.CanHandle(provider));
        }
    }
}
