/*
 * Reads the search settings and updates them through a patch.
 */
namespace Ixrovik.Settings;

public interface ISearchSettingsStore
{
	SearchSettings Get();
	void Update(SearchSettingsPatch patch);
}
