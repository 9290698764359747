
/*
 * Forwards each agent-settings change to all realtime clients, choosing the event name from the
 * change's area. The change object itself is sent as the payload.
 */
namespace Ixrovik.Settings;

public sealed class RealtimeAgentSettingsChangeObserver(IRealtimeBroadcaster broadcaster) : ISettingsChangeObserver
{
    private readonly IRealtimeBroadcaster _broadcaster =
        broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));

    public void OnChanged(AgentSettingsChangedEvent change)
    {
        // Any area not listed here, including null, is announced as a tool change.
        var eventName = change.Area switch
        {
            "agent-settings-folders" => "agent-folders-changed",
            "agent-profiles"         => "agent-profiles-changed",
            "agent-skills"           => "agent-skills-changed",
            _                        => "agent-tools-changed"
        };

        _broadcaster.BroadcastMessageToEveryone(eventName, change);
    }
}
