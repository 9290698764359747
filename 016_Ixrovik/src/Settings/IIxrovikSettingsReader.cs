/*
 * Typed getters for taskboard logging, agent concurrency and embeddings request limits; only
 * GetEmbeddingsDimensions can return null.
 */
namespace Ixrovik.Settings;

public interface IIxrovikSettingsReader
{
	bool IsAgentTaskboardLoggingEnabled();
	int GetAgentTaskboardLogRetentionDays();
	int GetMaxRunningAgents();
	int GetMaxConcurrentAgentOperations();
	int? GetEmbeddingsDimensions();
	int GetConcurrentEmbeddingsRequests();
	int GetInputsPerEmbeddingsRequest();
	int GetEmbeddingsMaxInputTokens();
}
