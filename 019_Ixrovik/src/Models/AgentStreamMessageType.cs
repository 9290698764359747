namespace Ixrovik.Models
{
    /// <summary>
    /// Types of messages sent during agent execution streaming
    /// </summary>
    public enum AgentStreamMessageType
    {
        /// <summary>
        /// General status update (e.g., "Thinking...", "Fetching data...")
        /// </summary>
        StatusUpdate = 0,

        /// <summary>
        /// Chunk of streamed text content
        /// </summary>
        ContentChunk = 1,

        /// <summary>
        /// Agent is calling a tool/function
        /// </summary>
        ToolCall = 2,

        /// <summary>
        /// Result from tool execution
        /// </summary>
        ToolResult = 3,

        /// <summary>
        /// Edit operations for Sitecore fields
        /// </summary>
        EditOperations = 4,

        /// <summary>
        /// Keep-alive message with elapsed time
        /// </summary>
        Heartbeat = 5,

        /// <summary>
        /// Execution completed successfully
        /// </summary>
        Completed = 6,

        /// <summary>
        /// Error occurred during execution
        /// </summary>
        Error = 7,

        /// <summary>
        /// Dynamic context catalog update for deferred context sources
        /// </summary>
        ContextUpdate = 8
    }
}
