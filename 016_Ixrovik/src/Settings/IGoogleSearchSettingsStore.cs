/*
 * Exposes only a getter for the Google search settings; no update is offered here.
 */
namespace Ixrovik.Settings;

public interface IGoogleSearchSettingsStore
{
	GoogleSearchSettings Get();
}
