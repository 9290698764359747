/*
 * Create, read, update and delete for content schema configurations, each addressed by its
 * SettingsId.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IContentSchemaStore
{
	IReadOnlyList<ContentSchemaConfig> GetAll();
	ContentSchemaConfig Get(SettingsId id);
	SettingsId Create(ContentSchemaConfig config);
	void Update(ContentSchemaConfig config);
	void Delete(SettingsId id);
}
