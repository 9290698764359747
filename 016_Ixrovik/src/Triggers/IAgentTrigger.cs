/*
 * An agent trigger names and describes itself, gives its filter schema, tests a JSON filter
 * against event data, and builds a prompt from that data.
 */
namespace Ixrovik.Triggers;

public interface IAgentTrigger
{
	string TriggerName { get; }
	string Description { get; }
	TriggerFilterSchema GetFilterSchema();
	bool MatchesFilter(string filterJson, TriggerEventData eventData);
	string BuildPrompt(TriggerEventData eventData);
}
