/*
 * Translation provider configurations. Get looks one up by service name, but Delete takes a
 * SettingsId, so a caller holding only a name needs the id first.
 */
using System.Collections.Generic;

namespace Ixrovik.Settings;

public interface ITranslationProviderStore
{
	IReadOnlyList<TranslationProviderConfig> GetAll();
	TranslationProviderConfig Get(string serviceName);
	SettingsId Create(TranslationProviderConfig config);
	void Update(TranslationProviderConfig config);
	void Delete(SettingsId id);
}
