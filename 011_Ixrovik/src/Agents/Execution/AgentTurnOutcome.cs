namespace Ixrovik.Agents.Execution
{
    /// <summary>
    /// How one turn left things, for the parent-report decision and for the report itself.
    /// </summary>
    public sealed class AgentTurnOutcome
    {
        /// <summary>The automatic-trigger metadata of the turn, or null when there is none.</summary>
        public string TriggerMetadata { get; set; }

        /// <summary>The visible answer trailing the turn, for the report. Null when unreadable.</summary>
        public string FinalAnswer { get; set; }

        /// <summary>Whether a function call was logged since the turn began.</summary>
        public bool CalledFunction { get; set; }

        /// <summary>Ordinal of the chat's last message; lets the report tell "stopped partway" from "idle at a finished answer".</summary>
        public int LastMessageIndex { get; set; }
    }
}
