using System.Text.Json.Serialization;

namespace Ixrovik.Triggers
{
    /// <summary>
    /// Defines a trigger type that an agent can subscribe to.
    /// Each implementation describes the filter schema (for the UI) and logic for matching.
    /// </summary>
    public interface IAgentTrigger
    {
        /// <summary>
        /// Unique name of this trigger type.
        /// </summary>
        string TriggerName { get; }

        /// <summary>
        /// Human-readable description shown in the UI.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Returns the filter schema — describes what filter fields the UI should show.
        /// </summary>
        TriggerFilterSchema GetFilterSchema();

        /// <summary>
        /// Checks whether the given event data matches this trigger's filter.
        /// </summary>
        bool MatchesFilter(string filterJson, TriggerEventData eventData);

        /// <summary>
        /// Builds the prompt text that will be sent to the agent when the trigger fires.
        /// </summary>
        string BuildPrompt(TriggerEventData eventData);
    }
}
