/*
 * Create, read, update and delete for public site configurations, each addressed by its
 * SettingsId.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface IPublicSiteStore
{
	IReadOnlyList<PublicSiteConfig> GetAll();
	PublicSiteConfig Get(SettingsId id);
	SettingsId Create(PublicSiteConfig config);
	void Update(PublicSiteConfig config);
	void Delete(SettingsId id);
}
