/*
 * Create, read, update and delete for AI model configurations by SettingsId, plus a lookup by
 * string key.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IAiModelStore
{
	IReadOnlyList<AiModelConfig> GetAll();
	AiModelConfig Get(SettingsId id);
	AiModelConfig GetByKey(string key);
	SettingsId Create(AiModelConfig config);
	void Update(AiModelConfig config);
	void Delete(SettingsId id);
}
