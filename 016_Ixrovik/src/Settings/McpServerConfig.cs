namespace Ixrovik.Settings;

/// <summary>An outside MCP server whose tools agents may call.</summary>
public class McpServerConfig
{
    public SettingsId Id { get; set; }

    /// <summary>Structural name, unique among the servers ignoring case.</summary>
    public string Key { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>The transport, "SSE" unless set otherwise.</summary>
    public string Type { get; set; } = "SSE";

    public string Url { get; set; } = string.Empty;

    /// <summary>Bearer token sent to the server; empty for none.</summary>
    public string AuthToken { get; set; } = string.Empty;

    /// <summary>Connection string the server's credentials are read from; empty for none.</summary>
    public string ConnectionStringName { get; set; } = string.Empty;

    /// <summary>Makes a shallow copy of the value.</summary>
    public McpServerConfig Clone() => (McpServerConfig)MemberwiseClone();
}
