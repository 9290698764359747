/*
 * One AI provider type: its id, display name, default base URL and a static catalog flag.
 * CanHandle matches a configuration, and ListModelsAsync lists models asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixrovik.Settings;

namespace Ixrovik.Setup.ModelCatalog;

public interface IAiProviderType
{
	string ProviderId { get; }

	string DisplayName { get; }

	string DefaultBaseUrl { get; }

	bool IsStaticCatalog { get; }

	bool CanHandle(AiProviderConfig provider);

	Task<IReadOnlyList<ProviderModelDto>> ListModelsAsync(AiProviderConfig provider);
}
