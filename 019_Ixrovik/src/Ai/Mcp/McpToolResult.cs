namespace Ixrovik.Ai.Mcp
{
    /// <summary>
    /// Result from calling an MCP tool.
    /// </summary>
    public class McpToolResult
    {
        /// <summary>
        /// Gets or sets the content of the response.
        /// </summary>
        public McpContent Content { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the result is an error.
        /// </summary>
        public bool IsError { get; set; }
    }
}
