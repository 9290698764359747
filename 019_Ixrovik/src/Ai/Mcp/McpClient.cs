/*
 * Wraps HttpClientTransport with the MCP handshake and the tool calls. CreateAsync is the only way
 * to get an instance: it runs InitializeAsync, which sends "initialize" and then the
 * "notifications/initialized" notification, before returning the client. ListToolsAsync turns a
 * "tools/list" result into McpTool objects. CallToolAsync sends "tools/call" and ParseToolResult
 * flattens the returned content into an McpToolResult.
 */
namespace Ixrovik.Ai.Mcp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Client for communicating with MCP (Model Context Protocol) servers.
    /// </summary>
    public class McpClient
    {
        private readonly HttpClientTransport _transport;
        private bool _initialized = false;

        /// <summary>
        /// Private so that a client cannot be created without going through the handshake in
        /// CreateAsync.
        /// </summary>
        private McpClient(HttpClientTransport transport)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        }

        /// <summary>
        /// Creates and initializes a new MCP client.
        /// </summary>
        /// <param name="transport">The transport to use for communication.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public static async Task<McpClient> CreateAsync(HttpClientTransport transport, CancellationToken cancellationToken = default)
        {
            var client = new McpClient(transport);
            await client.InitializeAsync(cancellationToken);
            return client;
        }

        /// <summary>
        /// Initializes the MCP client by performing the handshake with the server.
        /// </summary>
        private async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // Makes a repeated call do nothing. CreateAsync calls it once on a new instance.
            if (_initialized)
                return;

            // Send initialize request
            var initParams = new
            {
                protocolVersion = "2024-11-05",
                capabilities = new
                {
                    roots = new { listChanged = false },
                    sampling = new { }
                },
                clientInfo = new
                {
                    name = "Ixrovik.Ai.Mcp",
                    version = "1.0.0"
                }
            };

            // The initialize response is awaited only to make sure it succeeded. The server's
            // reply, including its capabilities, is discarded.
            await _transport.SendRequestAsync("initialize", initParams, cancellationToken);

            // Send initialized notification
            await _transport.SendNotificationAsync("notifications/initialized", null, cancellationToken);

            // Set only after both handshake messages succeed. Any exception above leaves the
            // client uninitialized and propagates out of CreateAsync.
            _initialized = true;
        }

        /// <summary>
        /// Lists available tools from the MCP server.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        public async Task<IList<McpTool>> ListToolsAsync(CancellationToken cancellationToken = default)
        {
            // No parameters are passed, so the serialized request leaves out "params".
            var result = await _transport.SendRequestAsync("tools/list", cancellationToken: cancellationToken);
            
            var tools = new List<McpTool>();
            // Undefined is what the transport yields when the response had neither result nor
            // error.
            if (result.ValueKind == JsonValueKind.Undefined)
                return tools;

            // A result without "tools" gives an empty list.
            if (result.TryGetProperty("tools", out var toolsArray))
            {
                foreach (var toolElement in toolsArray.EnumerateArray())
                {
                    // A missing name or description becomes an empty string, and a missing
                    // inputSchema stays a default element. Clone keeps the schema valid
                    // independently of the transport's parsed document.
                    var tool = new McpTool
                    {
                        Name = toolElement.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : string.Empty,
                        Description = toolElement.TryGetProperty("description", out var descElement) ? descElement.GetString() : string.Empty,
                        JsonSchema = toolElement.TryGetProperty("inputSchema", out var schemaElement) ? schemaElement.Clone() : default(JsonElement)
                    };

                    tools.Add(tool);
                }
            }

            return tools;
        }

        /// <summary>
        /// Calls a tool on the MCP server.
        /// </summary>
        public async Task<McpToolResult> CallToolAsync(string name, IReadOnlyDictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            // An empty name is rejected with the same exception type as null.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            // Null arguments still send "arguments": {} rather than leaving the member out.
            var callParams = new
            {
                name,
                arguments = arguments ?? new Dictionary<string, object>()
            };

            var result = await _transport.SendRequestAsync("tools/call", callParams, cancellationToken);
            return ParseToolResult(result);
        }

        private McpToolResult ParseToolResult(JsonElement result)
        {
            // A missing "isError" counts as false.
            var mcpResult = new McpToolResult
            {
                IsError = result.TryGetProperty("isError", out var isErrorElement) && isErrorElement.GetBoolean(),
                Content = new McpContent()
            };

            // Parse content array
            if (result.TryGetProperty("content", out var contentArray) && contentArray.ValueKind == JsonValueKind.Array)
            {
                var textBuilder = new StringBuilder();
                
                // Only items of type "text" that have a "text" member add to Text. Every item,
                // including other types, stays available in Data.
                foreach (var contentItem in contentArray.EnumerateArray())
                {
                    // An item without a "type" is treated as text.
                    var type = contentItem.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : "text";
                    
                    if (type == "text" && contentItem.TryGetProperty("text", out var textElement))
                    {
                        // Entries are separated by a line break. For example, items "a" and "b"
                        // give "a", a newline, then "b".
                        if (textBuilder.Length > 0)
                            textBuilder.AppendLine();
                        textBuilder.Append(textElement.GetString());
                    }
                }

                // Type is "text" even when no item contributed text, in which case Text is an
                // empty string.
                mcpResult.Content.Type = "text";
                mcpResult.Content.Text = textBuilder.ToString();
                mcpResult.Content.Data = contentArray.Clone();
            }
            else if (result.ValueKind != JsonValueKind.Undefined)
            {
                // A result without a content array is kept whole as data. An Undefined result
                // leaves Content with no Type or Text set.
                mcpResult.Content.Type = "data";
                mcpResult.Content.Data = result.Clone();
            }

            return mcpResult;
        }
    }
}
