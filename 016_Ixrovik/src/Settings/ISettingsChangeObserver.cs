/*
 * Callback that is invoked with an agent settings change event.
 */
namespace Ixrovik.Settings;

public interface ISettingsChangeObserver
{
	void OnChanged(AgentSettingsChangedEvent change);
}
