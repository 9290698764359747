namespace Ixrovik.Models
{
    /// <summary>
    /// Status of an agent prompt in the queue
    /// </summary>
    public enum AgentPromptStatus
    {
        /// <summary>
        /// Prompt is queued and waiting to be processed
        /// </summary>
        Pending = 0,

        /// <summary>
        /// Prompt is currently being processed
        /// </summary>
        Processing = 1,

        /// <summary>
        /// Prompt was successfully processed
        /// </summary>
        Processed = 2,

        /// <summary>
        /// Prompt was cancelled before processing
        /// </summary>
        Cancelled = 3,

        /// <summary>
        /// Prompt failed to process
        /// </summary>
        Failed = 4
    }
}
