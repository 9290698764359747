namespace Ixrovik.Ai.Mcp
{
    using System;

    /// <summary>
    /// Exception thrown for MCP-related errors.
    /// </summary>
    public class McpException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="McpException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        public McpException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="McpException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        public McpException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Options for configuring the HTTP client transport.
    /// </summary>
    public class HttpClientTransportOptions
    {
        /// <summary>
        /// Gets or sets the endpoint URI for the MCP server.
        /// </summary>
        public Uri? Endpoint { get; set; }
    }
}
