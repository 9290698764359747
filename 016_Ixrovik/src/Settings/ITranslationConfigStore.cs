/*
 * Translation configuration: read whole, read overrides as a patch, and update through a patch.
 */
namespace Ixrovik.Settings;

public interface ITranslationConfigStore
{
	TranslationConfig Get();
	TranslationConfigPatch GetOverrides();
	void Update(TranslationConfigPatch patch);
}
