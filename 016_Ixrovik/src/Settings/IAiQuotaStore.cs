/*
 * Create, read, update and delete for AI quota configurations, each addressed by its SettingsId.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IAiQuotaStore
{
	IReadOnlyList<AiQuotaConfig> GetAll();
	AiQuotaConfig Get(SettingsId id);
	SettingsId Create(AiQuotaConfig config);
	void Update(AiQuotaConfig config);
	void Delete(SettingsId id);
}
