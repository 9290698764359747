/*
 * Plain data classes for an MCP HTTP endpoint and a tool result. McpContent.ToString returns Text
 * when non-empty, otherwise the Data JSON value's string form, otherwise an empty string.
 */
using Newtonsoft.Json;
using Ixrovik.Ai;

namespace Ixrovik.Ai.Mcp;

public class HttpClientTransportOptions
{
    public Uri Endpoint { get; set; }
}

public class McpToolResult
{
    public McpContent Content { get; set; }
    public bool IsError { get; set; }
}

public class McpContent
{
    public string Type { get; set; }
    public string Text { get; set; }
    public System.Text.Json.JsonElement? Data { get; set; }

    public override string ToString()
    {
        if (!string.IsNullOrEmpty(Text))
            return Text;
        if (Data != null)
            return Data.Value.ToString();
        return string.Empty;
    }
}
