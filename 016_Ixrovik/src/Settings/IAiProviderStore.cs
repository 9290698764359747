/*
 * Create, read, update and delete for AI provider configurations, each addressed by its
 * SettingsId.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IAiProviderStore
{
	IReadOnlyList<AiProviderConfig> GetAll();
	AiProviderConfig Get(SettingsId id);
	SettingsId Create(AiProviderConfig config);
	void Update(AiProviderConfig config);
	void Delete(SettingsId id);
}
