/*
 * Decides, from a trigger name and event data, whether the trigger should fire.
 */
namespace Ixrovik.Triggers;

public interface IAgentTriggerEventFilter
{
    bool ShouldFire(string triggerName, TriggerEventData eventData);
}
