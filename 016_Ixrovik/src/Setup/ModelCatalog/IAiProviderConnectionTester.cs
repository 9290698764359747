/*
 * Asynchronously tests an AI provider configuration and returns a probe result.
 */
using System.Threading.Tasks;
using Ixrovik.Settings;

namespace Ixrovik.Setup.ModelCatalog;

public interface IAiProviderConnectionTester
{
	Task<ProviderConnectionProbeResult> TestConnectionAsync(AiProviderConfig provider);
}
