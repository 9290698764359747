using Ixrovik.Settings;

namespace Ixrovik.Server;

/// <summary>
/// Drops cached settings for the changed area on this server and the others, through the
/// <see cref="SettingsInvalidationHub"/>.
/// </summary>
internal sealed class RuntimeAgentSettingsCacheObserver(SettingsInvalidationHub hub) : ISettingsChangeObserver
{
	public void OnChanged(AgentSettingsChangedEvent change)
		=> _ = hub.PublishInvalidation(new[] { change.Area, change.OwnerArea });
}
