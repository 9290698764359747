namespace Ixrovik.Settings;

/// <summary>An MCP client registered ahead of time rather than through dynamic registration.</summary>
public class McpStaticClientConfig
{
    public SettingsId Id { get; set; }

    /// <summary>The OAuth client id, unique among the static clients (case-sensitive).</summary>
    public string ClientId { get; set; } = string.Empty;

    public string ClientName { get; set; } = string.Empty;
    public List<string> RedirectUris { get; set; } = new();

    /// <summary>A confidential client authenticates with a secret.</summary>
    public bool Confidential { get; set; }

    /// <summary>Connection string that holds the client secret of a confidential client.</summary>
    public string ClientSecretConnectionStringName { get; set; } = string.Empty;

    /// <summary>Copy including the redirect list.</summary>
    public McpStaticClientConfig Clone()
    {
        var copy = (McpStaticClientConfig)MemberwiseClone();
        copy.RedirectUris = new List<string>(RedirectUris ?? new List<string>());
        return copy;
    }
}
