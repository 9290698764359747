using Newtonsoft.Json.Linq;

namespace Ixrovik.Mcp;

/// <summary>
/// Implemented by a product host to present itself as an MCP server.
/// </summary>
public interface IMcpServerHandler
{
    string ServerName { get; }

    string ServerVersion { get; }

    string Instructions { get; }

    Task<JObject> ListToolsAsync(McpCallContext context, JObject parameters);

    Task<JObject> CallToolAsync(McpCallContext context, JObject parameters);

    Task<JObject> ListResourcesAsync(McpCallContext context, JObject parameters);

    Task<JObject> ListResourceTemplatesAsync(McpCallContext context, JObject parameters);

    Task<JObject> ReadResourceAsync(McpCallContext context, JObject parameters);
}
