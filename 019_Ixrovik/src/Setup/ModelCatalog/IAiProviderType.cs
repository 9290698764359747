using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixrovik.Setup.ModelCatalog
{
    /// <summary>
    /// Strategy interface for different AI provider types.
    /// Each provider type implements how to fetch available models from its provider.
    /// </summary>
    public interface IAiProviderType
    {
        /// <summary>
        /// Unique identifier for this provider type.
        /// </summary>
        string ProviderId { get; }

        /// <summary>
        /// Display name for UI.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Default API endpoint URL
        /// </summary>
        string DefaultBaseUrl { get; }

        /// <summary>
        /// Whether this provider type uses a static catalog
        /// vs. dynamic enumeration from its API.
        /// </summary>
        bool IsStaticCatalog { get; }

        /// <summary>
        /// Determine if this provider type can handle the given configuration.
        /// </summary>
        bool CanHandle(AiProviderConfig provider);

        /// <summary>
        /// Fetch available models from the provider.
        /// </summary>
        Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider);
    }
}
